// Takes one snapshot of an m.leisu.com match list (home or day schedule) for
// Program.ReadSchedulePage, which sets window.__soccerScan = {captured, path} before it.
(() => {
  const path = (window.__soccerScan || {}).path || location.pathname;
  const home = path === '/';
  const digits = /saicheng-(\d{4})(\d{2})(\d{2})/.exec(path);
  const day = digits ? digits[1] + '-' + digits[2] + '-' + digits[3] : '';
  const scroller = document.querySelector('.match-list__scroller');
  const text = (node, selector) => ((node.querySelector(selector) || {}).textContent || '').trim();
  const initial = {};
  (window.__soccerHomeInitial || []).forEach(match => { initial[match.id] = match.kickoff; });
  // Home kickoffs come from the server-rendered data; a day page's from its day and the shown
  // HH:mm in Beijing time.
  const fixtures = Array.from(document.querySelectorAll('.match-item')).map(item => ({
    id: item.dataset.id,
    kickoff: home ? initial[item.dataset.id] : Date.parse(day + 'T' + text(item, '.match-item__time') + ':00+08:00') / 1000,
    home: text(item, '.match-item__home'),
    away: text(item, '.match-item__away'),
    league: text(item, '.match-item__league')
  }));
  const blocked = !!document.querySelector('.verify-mask');
  let top = scroller ? Math.round(scroller.scrollTop) : 0, rewound = false;
  // A re-rendered list starts again from its top; the script puts it back where it last saw it.
  const last = window.__soccerLast;
  if (scroller && last && last.path === path && top < last.top) {
    scroller.scrollTop = last.top;
    top = Math.round(scroller.scrollTop);
    rewound = true;
  }
  if (scroller) window.__soccerLast = { path: path, top: top };
  const box = scroller ? scroller.getBoundingClientRect() : { left: 0, width: 0, top: 0, bottom: 0 };
  const visibleTop = Math.max(0, box.top), visibleBottom = Math.min(window.innerHeight, box.bottom);
  return {
    fixtures: fixtures,
    blocked: blocked,
    wrong_page: !home && text(document, '.schedule-date') !== day,
    empty: !!document.querySelector('.match-list__empty'),
    ready: !!scroller && !blocked,
    hydrated: fixtures.length > 0 && !!scroller && !scroller.hasAttribute('data-ssr-matches'),
    top: top,
    height: scroller ? Math.round(scroller.scrollHeight) : 0,
    bottom: !!scroller && !!document.querySelector('.match-list__end') && scroller.scrollTop + scroller.clientHeight >= scroller.scrollHeight - 1,
    x: Math.round(box.left + box.width / 2),
    y: Math.round(visibleTop + (visibleBottom - visibleTop) * 0.8),
    distance: Math.round((visibleBottom - visibleTop) / 2),
    rewound: rewound
  };
})()
