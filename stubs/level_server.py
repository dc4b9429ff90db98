#!/usr/bin/env python3
"""Stand-in for the game's three servers: the level store (levels.example), the level downloads
(www.ixvevan.com) and the developer messages (messages.example).

The game reaches it through the proxy setting (http_proxy=http://127.0.0.1:PORT), so every request
arrives with the server's address in its request line and the game's addresses stay as written.
It keeps what it is sent while it runs. Level downloads come from the files of a folder (one
sub-folder per device, dated by their modification time), developer messages from an XML file
(<messages><message time="" title="">text</message></messages>).

    python3 stubs/level_server.py --port 8642 --levels stubs/downloads --messages stubs/messages.xml
"""
import argparse
import os
import threading
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlsplit, parse_qs, unquote


class Store:
    """The level store: authors by device, levels, plays."""

    def __init__(self):
        self.lock = threading.Lock()
        self.authors = {}    # device id -> (author id, name)
        self.levels = {}     # level id -> dict(name, device, data, plays, times, order)
        self.next_author = 1
        self.next_level = 1

    def submit(self, author, device, name, data, old_id):
        with self.lock:
            author_id = self.authors.get(device, (self.next_author, None))[0]
            if author_id == self.next_author:
                self.next_author += 1
            self.authors[device] = (author_id, author)
            level = self.levels.get(old_id)
            if level is None or level['device'] != device:
                old_id = self.next_level
                self.next_level += 1
                level = {'plays': 0, 'times': [], 'order': old_id}
                self.levels[old_id] = level
            level.update(name=name, device=device, data=data)
            return old_id

    def play(self, level_id, time):
        with self.lock:
            level = self.levels.get(level_id)
            if level is None:
                return False
            if time is None:
                level['plays'] += 1
            else:
                level['times'].append(time)
            return True

    def delete(self, level_id, device):
        with self.lock:
            level = self.levels.get(level_id)
            if level is None or level['device'] != device:
                return False
            del self.levels[level_id]
            return True

    def level_element(self, level_id, level):
        element = ET.Element('level', id=str(level_id), name=level['name'],
                             author=str(self.authors[level['device']][0]))
        try:
            element.extend(list(ET.fromstring(level['data'])))
        except ET.ParseError:
            pass
        return element

    def listing(self, device, with_authors, offset, count):
        with self.lock:
            root = ET.Element('data')
            if with_authors:
                authors = ET.SubElement(root, 'authors')
                for author_device, (author_id, name) in self.authors.items():
                    entry = ET.SubElement(authors, 'author', id=str(author_id), name=name)
                    if author_device == device:
                        entry.set('device_id', device)
            newest = sorted(self.levels.items(), key=lambda item: -item[1]['order'])
            orders = {
                'popular_levels': sorted(newest, key=lambda item: -item[1]['plays']),
                'newest_levels': newest,
                'my_levels': [item for item in newest if item[1]['device'] == device],
            }
            for tag, ordered in orders.items():
                element = ET.SubElement(root, tag)
                for level_id, level in ordered[offset:offset + count]:
                    element.append(self.level_element(level_id, level))
            return ET.tostring(root)


def dated_levels(folder):
    root = ET.Element('levels')
    for device in sorted(os.listdir(folder)) if os.path.isdir(folder) else []:
        path = os.path.join(folder, device)
        if os.path.isdir(path):
            element = ET.SubElement(root, 'device', id=device)
            for name in sorted(os.listdir(path)):
                date = int(os.path.getmtime(os.path.join(path, name)))
                ET.SubElement(element, 'level', name=name, date=str(date))
    return ET.tostring(root)


def newer_messages(path, since):
    root = ET.Element('messages')
    if os.path.exists(path):
        def key(message):
            time = message.get('time', '')
            return (0, int(time), '') if time.isdigit() else (1, 0, time)
        messages = sorted(ET.parse(path).getroot().findall('message'), key=key)
        for message in messages:
            if since is None or key(message) > key(ET.Element('message', time=since)):
                root.append(message)
    return ET.tostring(root)


class Handler(BaseHTTPRequestHandler):
    store = Store()
    levels_folder = '.'
    messages_file = 'messages.xml'

    def answer(self, body, status=200, kind='text/xml'):
        self.send_response(status)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(body)))
        self.send_header('Connection', 'close')
        self.end_headers()
        self.wfile.write(body)

    def refuse(self, status=404):
        self.answer(b'', status)

    def route(self, form):
        url = urlsplit(self.path)
        query = {key: values[0] for key, values in parse_qs(url.query, keep_blank_values=True).items()}
        query.update(form)
        number = lambda key, default=None: int(query[key]) if query.get(key, '').lstrip('-').isdigit() else default
        path = url.path
        if path.endswith('/GetLevels.php'):
            return self.answer(self.store.listing(query.get('device_id'), 'authors' in query,
                                                  number('offset', 0), number('count', 20)))
        if path.endswith('/SubmitLevel.php'):
            if not all(query.get(key) for key in ('author', 'device_id', 'name', 'data')):
                return self.refuse(400)
            level_id = self.store.submit(query['author'], query['device_id'], query['name'],
                                         query['data'], number('id'))
            return self.answer(('<result id="%d" />' % level_id).encode())
        if path.endswith('/RegisterPlay.php'):
            return self.answer(b'<result />') if self.store.play(number('id'), number('time')) else self.refuse()
        if path.endswith('/DeleteLevel.php'):
            return self.answer(b'<result />') if self.store.delete(number('id'), query.get('dev_id')) else self.refuse()
        if path.endswith('/query_models.php'):
            return self.answer(dated_levels(self.levels_folder))
        if '/levels/' in path:
            device, name = [unquote(part) for part in path.split('/levels/', 1)[1].split('/', 1)]
            file = os.path.join(self.levels_folder, device, name)
            if '..' in (device, name) or not os.path.isfile(file):
                return self.refuse()
            with open(file, 'rb') as level:
                return self.answer(level.read(), kind='text/plain')
        if path.endswith('/messages.php'):
            return self.answer(newer_messages(self.messages_file, query.get('From')))
        return self.refuse()

    def do_GET(self):
        self.route({})

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get('Content-Length', 0))).decode()
        self.route({key: values[0] for key, values in parse_qs(body, keep_blank_values=True).items()})


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument('--port', type=int, default=8642)
    parser.add_argument('--levels', default=os.path.join(os.path.dirname(__file__), 'downloads'))
    parser.add_argument('--messages', default=os.path.join(os.path.dirname(__file__), 'messages.xml'))
    args = parser.parse_args()
    Handler.levels_folder, Handler.messages_file = args.levels, args.messages
    server = ThreadingHTTPServer(('127.0.0.1', args.port), Handler)
    print('serving on 127.0.0.1:%d' % args.port, flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
