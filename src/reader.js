// Reads the m.leisu.com match page header once; Program.Report builds each observation from
// the object that the last expression gives.
(() => {
  const text = selector => ((document.querySelector(selector) || {}).textContent || '').trim();
  const status = text('.match-header__status');
  const stages = [['未开始', 'pending'], ['上半场', 'first'], ['中场', 'half'], ['下半场', 'second'], ['完场', 'final']];
  const stage = (stages.find(pair => status.startsWith(pair[0])) || ['', ''])[1];
  // Added time counts in: 45+2' is minute 47.
  const shown = /(\d+)(?:\+(\d+))?'/.exec(status);
  const minute = shown && (stage === 'first' || stage === 'second') ? Number(shown[1]) + Number(shown[2] || 0) : null;
  const score = /(\d+)\s*-\s*(\d+)/.exec(text('.match-header__score'));
  return {
    url: location.href,
    home_name: text('.match-header__home .team-name'),
    away_name: text('.match-header__away .team-name'),
    stage: stage,
    minute: minute,
    home: score ? Number(score[1]) : 0,
    away: score ? Number(score[2]) : 0
  };
})()
