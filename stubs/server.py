"""Stand-in for the Tessitura (/tessitura/) and MailChimp (/mailchimp/) servers: answers the nightly
sync's calls on port 8765 from stubs/data.json, kept in memory."""
import hashlib, json, sys, time
from datetime import datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, urlsplit

data = json.load(open(sys.path[0] + "/data.json"))


def answer(method, path, query, body):
    match [method] + path:
        case ["GET", "tessitura", "Reporting", "Lists", list_id, "Contents"]:
            return [{"ConstituentId": i} for i in data["Lists"][list_id]]
        case ["GET", "tessitura", "CRM", kind]:
            ids = (query.get("constituentIds") or query["constituentId"]).split(",")
            return [r for r in data[kind] if str(r["Constituent"]["Id"]) in ids and (r.get("PrimaryIndicator") or query.get("primaryOnly") != "true")]
        case ["POST", "tessitura", "CRM", kind]:
            data[kind].append(body | {"Id": max(r["Id"] for r in data[kind]) + 1})
            return data[kind][-1]
        case [_, "tessitura", "CRM", kind, record_id]:
            record = next(r for r in data[kind] if str(r["Id"]) == record_id)
            if method == "PUT":
                record.update(body)
            return record
        case ["GET", "mailchimp", "lists", list_id, "members"]:
            since = datetime.fromisoformat(query.get("since_last_changed", "2000-01-01T00:00Z"))
            return {"members": [m for m in data["members"][list_id] if datetime.fromisoformat(m["last_changed"]) > since]}
        case ["PUT", "mailchimp", "lists", list_id, "members", subscriber_hash]:
            members = data["members"][list_id]
            member = next((m for m in members if hashlib.md5(m["email_address"].lower().encode()).hexdigest() == subscriber_hash), None)
            if not member:
                member = {"email_address": body["email_address"], "status": body["status_if_new"]}
                members.append(member)
            member["last_changed"] = time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime())
            return member
    raise KeyError(path)


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        body = json.loads(self.rfile.read(int(self.headers["Content-Length"] or 0)) or "null")
        try:
            result, status = answer(self.command, url.path.strip("/").split("/"), dict(parse_qsl(url.query)), body), 200
        except (KeyError, StopIteration):
            result, status = None, 404
        self.send_response(status)
        self.end_headers()
        self.wfile.write(json.dumps(result).encode())

    do_PUT = do_POST = do_GET

    def log_message(self, *args):
        pass


server = ThreadingHTTPServer(("127.0.0.1", 8765), Handler)
print("Listening on http://127.0.0.1:8765/", flush=True)
server.serve_forever()
