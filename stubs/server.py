# Stand-in for the maker's server: answers the module's report (ama-fav.cgi) so that it can run here.
# Usage: python3 stubs/server.py PORT  (listens on 127.0.0.1:PORT)
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import urlparse, parse_qs


class Handler(BaseHTTPRequestHandler):
	def do_GET(self):
		url = urlparse(self.path)
		if not url.path.endswith('/ama-fav.cgi'):
			self.send_error(404)
			return
		query = parse_qs(url.query, keep_blank_values=True)
		sv, blk, flk = (query.get(name, [''])[0] for name in ('sv', 'blk', 'flk'))
		print('sv=%s blk=%s flk=%s' % (sv, blk, flk), flush=True)
		body = ('VP-REP=0\r\n1\\%s\\%s\r\nVP-END\r\n' % (sv, flk)).encode('shift_jis')
		self.send_response(200)
		self.send_header('Content-Type', 'text/plain; charset=Shift_JIS')
		self.send_header('Content-Length', str(len(body)))
		self.end_headers()
		self.wfile.write(body)


HTTPServer(('127.0.0.1', int(sys.argv[1])), Handler).serve_forever()
