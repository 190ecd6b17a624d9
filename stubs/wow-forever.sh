#!/usr/bin/env bash
# Stand-in for the WoW Forever game folder (the game is a host program and can't be had here).
# Makes <dir>/_forever_ with an empty Wow.exe, the DungeonEcho add-on files that the client checks, and two
# accounts whose SavedVariables hold the add-on's outbox, stamped with the current time: Mara Ewigwacht and
# Jo Ewigwacht ran one group, and each left a witness of the other and a review of the other.
set -euo pipefail
forever="${1:?usage: wow-forever.sh <dir>}/_forever_"
addon="$forever/Interface/AddOns/DungeonEcho"
mkdir -p "$addon"
: > "$forever/Wow.exe"
printf '## Title: DungeonEcho\n## Version: 1.4.0\n' > "$addon/DungeonEcho.toc"
: > "$addon/Companion.lua"
: > "$addon/CompanionRatings.lua"
now=$(date +%s)
proof=$(printf 'group %s' "$now" | sha256sum | cut -c1-64)
outbox() { # account, actor, peer, the review's role|stars|comment|four criteria
  mkdir -p "$forever/WTF/Account/$1/SavedVariables"
  printf 'DungeonEchoOutbox = {\n\t"YELPY2|W|%s|%s|%s|Die%%20Dampfkammer|%s",\n\t"YELPY2|R|%s|%s|%s|Die%%20Dampfkammer|%s|%s",\n}\n' \
    "$proof" "$2" "$3" "$now" "$proof" "$2" "$3" "$now" "$4" > "$forever/WTF/Account/$1/SavedVariables/DungeonEcho.lua"
}
outbox MARA Mara%20Ewigwacht Jo%20Ewigwacht 'Heiler|5|Sehr%20ruhig|5|5|4|4'
outbox JO Jo%20Ewigwacht Mara%20Ewigwacht 'Schaden|4|Gern%20wieder|4|4|4|4'
echo "WoW Forever stand-in: $forever"
