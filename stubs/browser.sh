#!/bin/sh
# Stand-in for the default browser (xdg-open runs $BROWSER): prints the address it was given,
# and appends it to $BROWSER_LOG where that is set.
echo "browser opened: $*"
[ -z "$BROWSER_LOG" ] || echo "$*" >> "$BROWSER_LOG"
