#!/bin/sh
# Stand-in for the store: serves the .rad files of a folder over HTTP on 127.0.0.1, so that a
# resource's .rad text is http://127.0.0.1:<port>/<internalResourceId>.rad.
# usage: store.sh <folder> <port>
exec python3 -m http.server "$2" --bind 127.0.0.1 --directory "$1"
