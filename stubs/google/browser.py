#!/usr/bin/env python3
"""Stand-in web browser for Wine, used for Google sign-in in runs here.

Wine opens web addresses with winebrowser, which starts the programs named in
HKCU\\Software\\Wine\\WineBrowser "Browsers". Pointing that at this script makes the sign-in page
of the Google stand-in (google_standin.py) be fetched with its redirect followed, so the
sign-in code lands on Explorer Native's loopback listener just as a person's browser would take
it there after they agreed.
"""
import sys
import urllib.request

if len(sys.argv) > 1:
    with urllib.request.urlopen(sys.argv[1], timeout=60) as answer:
        answer.read()
