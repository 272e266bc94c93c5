#!/usr/bin/env python3
"""Stand-in for the ipwhois.app country-lookup web service (https://ipwhois.app/json/<ip>), which cannot be
reached here. Usage: python3 stubs/ipwhois.py PORT [CIDR=CODE ...]
Answers GET /json/<ip> on 127.0.0.1:PORT with the country code of the first range given that holds the address,
or with success false when none does. Point the server at it with IPWHOIS_URL=http://127.0.0.1:PORT/json/"""
import ipaddress
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

RANGES = [(ipaddress.ip_network(cidr, strict=False), code) for cidr, code in (arg.split("=", 1) for arg in sys.argv[2:])]


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        if not self.path.startswith("/json/"):
            self.send_error(404)
            return
        ip = self.path[len("/json/"):]
        try:
            address = ipaddress.ip_address(ip)
            code = next((code for network, code in RANGES if address in network), None)
            answer = {"ip": ip, "success": True, "country_code": code} if code else {"ip": ip, "success": False, "message": "no country for this address"}
        except ValueError:
            answer = {"ip": ip, "success": False, "message": "invalid IP address"}
        body = json.dumps(answer).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
