#!/usr/bin/env python3
"""Stand-ins for the servers and sites that SoccerDataChrome reaches, for runs on this machine:
- the QUAMEDEX main server on https://localhost:MAIN, which lists the data servers;
- a QUAMEDEX sub-server on http://127.0.0.1:SUB: soccer claim, observe and home (compare, poll,
  publish);
- the HTTP proxy on 127.0.0.1:PROXY that the program is set to (保存代理). It answers CONNECT to
  matchdata.example:443 (the stats feed) and m.leisu.com:443 (the site's phone pages) itself,
  with certificates of a local CA that it has Mono and Chromium trust, and refuses anything else.
All of them serve one data file (matches.json beside this one, or --data) whose times count from
the start, so any day works. The token that the main server and the sub-server check is --token,
or one made and printed at start.
Usage: python3 stubs/servers.py [--data FILE] [--token TOKEN] [--main-port 8443] [--sub-port 8480] [--proxy-port 8888]
"""
import argparse, html, json, os, re, secrets, shutil, socket, ssl, subprocess, threading, time
from datetime import datetime, timedelta, timezone
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

BEIJING = timezone(timedelta(hours=8))
HERE = os.path.dirname(os.path.abspath(__file__))
SITES = ('m.leisu.com', 'matchdata.example')
CA_NAME = 'SoccerDataChrome stub CA'


def log(*parts):
    print(time.strftime('%H:%M:%S'), *parts, flush=True)


def certificates(folder):
    """Makes the CA and one server certificate for localhost and both sites once, then has the
    system store (which cert-sync copies for Mono) and the NSS store (Chromium) trust the CA."""
    os.makedirs(folder, exist_ok=True)
    ca, ca_key, cert, key = (os.path.join(folder, name) for name in ('ca.crt', 'ca.key', 'server.crt', 'server.key'))
    quiet = dict(check=True, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
    if not os.path.exists(cert):
        subprocess.run(['openssl', 'req', '-x509', '-newkey', 'rsa:2048', '-nodes', '-days', '3650', '-subj', '/CN=' + CA_NAME,
                        '-addext', 'basicConstraints=critical,CA:TRUE', '-addext', 'keyUsage=critical,keyCertSign,cRLSign',
                        '-keyout', ca_key, '-out', ca], **quiet)
        extensions = os.path.join(folder, 'server.ext')
        with open(extensions, 'w') as out:
            out.write('subjectAltName=DNS:localhost,' + ','.join('DNS:' + site for site in SITES) + ',IP:127.0.0.1,IP:::1\nextendedKeyUsage=serverAuth\n')
        subprocess.run(['openssl', 'req', '-newkey', 'rsa:2048', '-nodes', '-subj', '/CN=localhost', '-keyout', key, '-out', cert + '.csr'], **quiet)
        subprocess.run(['openssl', 'x509', '-req', '-in', cert + '.csr', '-CA', ca, '-CAkey', ca_key, '-CAcreateserial', '-days', '365',
                        '-extfile', extensions, '-out', cert], **quiet)
    system = '/usr/local/share/ca-certificates/soccerdatachrome-stub-ca.crt'
    if os.path.isdir(os.path.dirname(system)) and os.access(os.path.dirname(system), os.W_OK) and not (os.path.exists(system) and open(system).read() == open(ca).read()):
        shutil.copyfile(ca, system)
        subprocess.run(['update-ca-certificates'], **quiet)
    if shutil.which('certutil'):
        nss = 'sql:' + os.path.expanduser('~/.pki/nssdb')
        if not os.path.exists(os.path.expanduser('~/.pki/nssdb/cert9.db')):
            os.makedirs(os.path.expanduser('~/.pki/nssdb'), exist_ok=True)
            subprocess.run(['certutil', '-d', nss, '-N', '--empty-password'], stdin=subprocess.DEVNULL, **quiet)
        subprocess.run(['certutil', '-d', nss, '-D', '-n', CA_NAME], stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL)
        subprocess.run(['certutil', '-d', nss, '-A', '-t', 'C,,', '-n', CA_NAME, '-i', ca], **quiet)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    return context


class Matches:
    """The fixtures of the data file, with the clock that a match page and the feed follow."""

    def __init__(self, path, started):
        data = json.load(open(path, encoding='utf-8'))
        base = int(started // 60 * 60)
        self.first, self.second = data['added_time']
        teams, leagues, plan = data['teams'], data['leagues'], data['schedule']
        rows = list(data['live']) + [[plan['first'] + n * plan['every'], n % len(leagues), n % len(teams), (n + 1 + n // len(teams)) % len(teams), []]
                                    for n in range(plan['count'])]
        self.all = [dict(id=str(4012000 + n), feed_id=str(880000 + n), kickoff=base + minute * 60, league=leagues[league],
                         teams=[teams[home], teams[away]], goals=goals) for n, (minute, league, home, away, goals) in enumerate(rows)]
        self.by_feed = {match['feed_id']: match for match in self.all}
        self.by_id = {match['id']: match for match in self.all}

    def state(self, match, now):
        """Stage, status text and score text at now: 45+added minutes, 15 of half time, then 45+added."""
        elapsed = (now - match['kickoff']) / 60
        second_start = 45 + self.first + 15
        goals = [side for at, side in match['goals'] if at <= elapsed]
        score = '%d - %d' % (goals.count('home'), goals.count('away'))
        if elapsed < 0:
            return 'pending', '未开始', 'VS'
        if elapsed < 45 + self.first:
            minute = int(elapsed) + 1
            return 'first', "上半场 %s'" % (minute if minute <= 45 else '45+%d' % (minute - 45)), score
        if elapsed < second_start:
            return 'half', '中场', score
        if elapsed < second_start + 45 + self.second:
            minute = 46 + int(elapsed - second_start)
            return 'second', "下半场 %s'" % (minute if minute <= 90 else '90+%d' % (minute - 90)), score
        return 'final', '完场', score

    def on_day(self, day):
        return sorted((match for match in self.all if datetime.fromtimestamp(match['kickoff'], BEIJING).strftime('%Y-%m-%d') == day), key=lambda match: match['kickoff'])


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def log_message(self, format, *args):
        pass

    def reply(self, status, body, kind='application/json; charset=utf-8'):
        data = (body if isinstance(body, str) else json.dumps(body, ensure_ascii=False)).encode('utf-8')
        self.send_response(status)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def authorized(self):
        if self.headers.get('X-Data-Token') == self.server.token:
            return True
        self.reply(401, {'status': 'error', 'message': 'token'})
        return False


class Main(Handler):
    """QUAMEDEX main server: GET /task-servers/api/data-servers."""

    def do_GET(self):
        if urlsplit(self.path).path != '/task-servers/api/data-servers':
            return self.reply(404, {'status': 'error', 'message': 'not found'})
        if self.authorized():
            server = dict(id='sub-1', name='本机足球子服', provider='stub', public_ip='127.0.0.1', service_url='http://127.0.0.1:%d' % self.server.sub_port)
            self.reply(200, {'status': 'success', 'data': {'servers': [server]}})


class Sub(Handler):
    """QUAMEDEX sub-server: POST /api/collector/soccer/{claim,observe,home}."""
    lock = threading.Lock()
    jobs, batches, last_job = {}, {}, [0]

    def do_POST(self):
        body = json.loads(self.rfile.read(int(self.headers.get('Content-Length') or 0)) or b'null')
        action = urlsplit(self.path).path.rsplit('/', 1)[-1]
        if not self.path.startswith('/api/collector/soccer/') or action not in ('claim', 'observe', 'home'):
            return self.reply(404, {'status': 'error', 'message': 'not found'})
        if not self.authorized():
            return
        with self.lock:
            status, data = getattr(self, action)(body if isinstance(body, dict) else {}, time.time())
        self.reply(status, {'status': 'success', 'data': data} if status == 200 else {'status': 'error', 'message': data})

    def claim(self, body, now):
        """Each asked slot gets a live match that no lease holds; a lease lapses 60 s after its last
        claim or observation, and a match given anew ends the old job."""
        held = {job['match']['id'] for job in self.jobs.values() if not job['closed'] and now - job['touched'] < 60}
        free = [match for match in self.server.matches.all if match['id'] not in held and self.server.matches.state(match, now)[0] in ('first', 'half', 'second')]
        given = []
        for index, match in zip(body.get('slots') or [], free):
            for number in [number for number, job in self.jobs.items() if job['match'] is match]:
                del self.jobs[number]
            self.last_job[0] += 1
            job = dict(job_id=self.last_job[0], names=[team[1] for team in match['teams']], source_url='https://m.leisu.com/live/detail-' + match['id'],
                       sport='soccer', lease=secrets.token_hex(16), binding=secrets.token_hex(8), seq=0)
            self.jobs[job['job_id']] = dict(job, match=match, closed=False, touched=now)
            given.append({'index': index, 'job': job})
            log('claim', body.get('device'), 'slot', index, '->', 'job', job['job_id'], ' vs '.join(job['names']))
        return 200, given

    def observe(self, body, now):
        """Takes the next seq, or the last one again, for the job's lease and binding; 409 otherwise."""
        job = self.jobs.get(body.get('job_id'))
        if not job or body.get('lease') != job['lease'] or body.get('binding') != job['binding'] or body.get('seq') not in (job['seq'], job['seq'] + 1) \
                or job['closed'] and body.get('seq') != job['seq']:
            return 409, 'lease'
        if body['seq'] == job['seq'] + 1:
            job['seq'], job['touched'] = body['seq'], now
            job['closed'] = body.get('phase') == 'finished'
            log('observe job', job['job_id'], 'seq', body['seq'], body.get('device'), body.get('phase'), body.get('stage'), body.get('minute'),
                body.get('score'), ' vs '.join(body.get('names') or []))
        return 200, {'close': job['closed']}

    def home(self, body, now):
        """compare keeps a batch; poll answers working once, then the pairs that the data file
        makes; publish prints them."""
        action, batch = body.get('action'), self.batches.get(body.get('job'))
        if action == 'compare':
            job = secrets.token_hex(32)
            self.batches[job] = dict(targets=body.get('targets') or [], candidates=body.get('candidates') or [], polls=0, pairs=[])
            log('compare', len(self.batches[job]['targets']), 'targets', len(self.batches[job]['candidates']), 'candidates, incomplete', body.get('incomplete'))
            return 200, {'job': job}
        if batch is None:
            return 404, 'job'
        if action == 'poll':
            batch['polls'] += 1
            if batch['polls'] == 1:
                return 200, {'state': 'working'}
            batch['pairs'] = []
            for target in batch['targets']:
                match = self.server.matches.by_feed.get(target.get('id'))
                for candidate in batch['candidates']:
                    if match and candidate.get('id') == match['id'] and abs(candidate.get('kickoff', 0) - target.get('start', 0)) <= 7200:
                        batch['pairs'].append(dict(target=target['id'], candidate=candidate['id'], teams=target.get('teams'), names=[candidate.get('home'), candidate.get('away')]))
            return 200, {'state': 'matched', 'pairs': batch['pairs']}
        if action == 'publish':
            for pair in body.get('pairs') or []:
                log('publish', pair)
            log('published', len(body.get('pairs') or []), 'pairs')
            return 200, {'state': 'published', 'count': len(body.get('pairs') or [])}
        return 400, 'action'


LIST_PAGE = '''<!doctype html><html lang="zh-CN"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
<title>雷速体育</title><style>
body{margin:0;font:15px sans-serif;height:100vh;display:flex;flex-direction:column}
header{flex:none;padding:12px;background:#0b7a4b;color:#fff}.schedule-date{margin-left:12px}
.match-list__scroller{flex:1;overflow-y:auto}
.match-item{display:grid;grid-template-columns:56px 48px 1fr 1fr;gap:6px;height:56px;align-items:center;padding:0 10px;border-bottom:1px solid #e5e5e5}
.match-list__end,.match-list__empty{padding:24px;text-align:center;color:#888}
</style></head><body><header>雷速体育 · 足球%s</header>%s
<script>
const scroller = document.querySelector('.match-list__scroller');
let all = [], shown = 0;
const clock = kickoff => new Date((kickoff + 28800) * 1000).toISOString().slice(11, 16);
function more() {
  for (const match of all.slice(shown, shown + 20)) {
    const item = document.createElement('div');
    item.className = 'match-item';
    item.dataset.id = match.id;
    for (const [part, value] of [['league', match.league], ['time', clock(match.kickoff)], ['home', match.home], ['away', match.away]]) {
      const cell = document.createElement('span');
      cell.className = 'match-item__' + part;
      cell.textContent = value;
      item.appendChild(cell);
    }
    scroller.appendChild(item);
  }
  shown = Math.min(all.length, shown + 20);
  if (shown === all.length) scroller.insertAdjacentHTML('beforeend', all.length ? '<div class="match-list__end">没有更多了</div>' : '<div class="match-list__empty">暂无比赛</div>');
}
scroller.addEventListener('scroll', () => { if (shown < all.length && scroller.scrollTop + 2 * scroller.clientHeight >= scroller.scrollHeight) more(); });
%s
</script></body></html>'''

MATCH_PAGE = '''<!doctype html><html lang="zh-CN"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
<title>雷速体育 · 比赛</title><style>
body{margin:0;font:16px sans-serif}.match-header{padding:24px 12px;background:#0b7a4b;color:#fff;text-align:center}
.match-header__home,.match-header__away{display:inline-block;width:35%%}.match-header__score{display:inline-block;width:25%%;font-size:28px}
</style></head><body><div class="match-header">
<div class="match-header__home"><span class="team-name">%s</span></div><div class="match-header__score">%s</div><div class="match-header__away"><span class="team-name">%s</span></div>
<div class="match-header__status">%s</div></div>
<script>
setInterval(async () => {
  try {
    const state = await (await fetch(location.pathname + '.json')).json();
    document.querySelector('.match-header__score').textContent = state.score;
    document.querySelector('.match-header__status').textContent = state.status;
  } catch (error) {}
}, 3000);
</script></body></html>'''


class Site(Handler):
    """m.leisu.com and the stats feed, reached through the proxy's CONNECT."""

    def do_GET(self):
        url, host, matches, now = urlsplit(self.path), (self.headers.get('Host') or '').split(':')[0], self.server.matches, time.time()
        day = re.fullmatch(r'/live/saicheng-(\d{4})(\d{2})(\d{2})', url.path)
        detail = re.fullmatch(r'/live/detail-(\d+)(\.json)?', url.path)
        if host == 'matchdata.example' and url.path == '/match-stats/api/matches':
            date = parse_qs(url.query).get('date', [''])[0]
            listed = [dict(id=match['feed_id'], start=match['kickoff'], teams=[team[0] for team in match['teams']], league=match['league'][0], competition=match['league'][1],
                           status={'pending': 'scheduled', 'final': 'final'}.get(matches.state(match, now)[0], 'in')) for match in matches.on_day(date)]
            return self.reply(200, {'date': date, 'matches': listed})
        if host != 'm.leisu.com':
            return self.reply(404, 'not found', 'text/plain')
        if url.path == '/' or day:
            shown = datetime.now(BEIJING).strftime('%Y-%m-%d') if url.path == '/' else '-'.join(day.groups())
            rows = [dict(id=match['id'], league=match['league'][2], kickoff=match['kickoff'], home=match['teams'][0][1], away=match['teams'][1][1]) for match in matches.on_day(shown)]
            text = json.dumps(rows, ensure_ascii=False)
            if url.path == '/':
                # The home page renders its items from data-ssr-matches about a second after load.
                page = LIST_PAGE % ('', '<div class="match-list__scroller" data-ssr-matches="%s"></div>' % html.escape(text),
                                    "setTimeout(() => { all = JSON.parse(scroller.dataset.ssrMatches); scroller.removeAttribute('data-ssr-matches'); more(); }, 1000);")
            else:
                page = LIST_PAGE % ('<span class="schedule-date">%s</span>' % shown, '<div class="match-list__scroller"></div>', 'all = %s; more();' % text.replace('</', '<\\/'))
            return self.reply(200, page, 'text/html; charset=utf-8')
        match = matches.by_id.get(detail.group(1)) if detail else None
        if not match:
            return self.reply(404, 'not found', 'text/plain')
        stage, status, score = matches.state(match, now)
        if detail.group(2):
            return self.reply(200, {'status': status, 'score': score})
        names = [html.escape(team[1]) for team in match['teams']]
        self.reply(200, MATCH_PAGE % (names[0], score, names[1], status), 'text/html; charset=utf-8')


class Proxy(Handler):
    """Answers CONNECT to the two sites with the stub CA's certificate; refuses anything else."""

    def do_CONNECT(self):
        host, _, port = self.path.rpartition(':')
        if host not in SITES or port != '443':
            self.send_error(403)
            return
        self.send_response(200, 'Connection Established')
        self.end_headers()
        self.close_connection = True
        try:
            Site(self.server.tls.wrap_socket(self.connection, server_side=True), self.client_address, self.server)
        except (ssl.SSLError, OSError):
            pass

    def refuse(self):
        self.send_error(403)

    do_GET = do_POST = do_HEAD = do_PUT = do_DELETE = do_OPTIONS = refuse


class Server(ThreadingHTTPServer):
    daemon_threads = True


def serve(handler, port, settings, family=socket.AF_INET, host='127.0.0.1', tls=None):
    server_class = type('Served', (Server,), {'address_family': family})
    server = server_class((host, port), handler)
    server.__dict__.update(settings)
    if tls:
        server.socket = tls.wrap_socket(server.socket, server_side=True)
    threading.Thread(target=server.serve_forever, daemon=True).start()


def main():
    parser = argparse.ArgumentParser(description=__doc__.split('\n')[0])
    parser.add_argument('--data', default=os.path.join(HERE, 'matches.json'))
    parser.add_argument('--token', default='dct1_' + secrets.token_hex(32))
    parser.add_argument('--main-port', type=int, default=8443)
    parser.add_argument('--sub-port', type=int, default=8480)
    parser.add_argument('--proxy-port', type=int, default=8888)
    options = parser.parse_args()
    tls = certificates(os.path.join(HERE, 'certs'))
    settings = dict(token=options.token, matches=Matches(options.data, time.time()), sub_port=options.sub_port, tls=tls)
    serve(Main, options.main_port, settings, tls=tls)
    try:
        serve(Main, options.main_port, settings, socket.AF_INET6, '::1', tls)
    except OSError:
        pass
    serve(Sub, options.sub_port, settings)
    serve(Proxy, options.proxy_port, settings)
    log('main https://localhost:%d  sub-server http://127.0.0.1:%d  proxy 127.0.0.1:%d' % (options.main_port, options.sub_port, options.proxy_port))
    log('token', options.token)
    threading.Event().wait()


if __name__ == '__main__':
    main()
