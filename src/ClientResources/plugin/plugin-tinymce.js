// TinyMCE 6 plug-in: insert images picked (or exported) in the remote asset library.
(() => {
  'use strict';

  // Runs the login popup and resolves when loggedIn.html reports back.
  const login = () => new Promise((resolve, reject) => {
    const popup = window.open('/Authentication/Login', 'cymevexlogin', 'width=600,height=700');
    if (!popup) return reject(new Error('The sign-in window was blocked, allow pop-ups and try again.'));
    let closedTicks = 0;
    const done = (err) => {
      window.removeEventListener('message', onMessage);
      clearInterval(timer);
      err ? reject(err) : resolve();
    };
    const onMessage = (e) => {
      if (e.origin === location.origin && e.data && e.data.event === 'cymevexLoggedIn') done();
    };
    // A closed popup without message means the user gave up; allow a short grace period.
    const timer = setInterval(() => {
      if (popup.closed && ++closedTicks > 2) done(new Error('The sign-in window was closed.'));
    }, 500);
    window.addEventListener('message', onMessage);
  });

  // Returns an access token; signs in once when the user has none.
  const getToken = async (log) => {
    const refresh = async () => {
      const res = await fetch('/Authentication/Refresh', { credentials: 'same-origin' });
      const text = (await res.text()).trim();
      if (!res.ok) throw new Error(text || `Token refresh failed (${res.status})`);
      return text;
    };
    let token = await refresh();
    if (token !== 'login') return token;
    log('no token, opening login');
    await login();
    token = await refresh();
    if (token === 'login') throw new Error('Signing in to the asset library failed.');
    return token;
  };

  const TITLES = ['Insert image from asset library', 'Insert exported image from asset library'];
  const str = (v) => ({ value: v == null ? '' : String(v), valid: true });
  const bool = (v) => ({ value: v === true || v === 'true', valid: true });
  const OPTIONS = {
    pluginBaseUrl: str, pluginPublishUrl: str, plugintenanturl: str, pluginenableexport: bool,
    pluginextraquerystring: str, pluginmodulepage: str, propertyName: str, contentReferenceId: str,
    version: str, useIframeProxy: bool, debugLog: bool, plugincookiename: str
  };

  tinymce.PluginManager.add('cymevex', (editor) => {
    for (const [name, processor] of Object.entries(OPTIONS)) {
      if (!editor.options.isRegistered(name)) editor.options.register(name, { processor });
    }
    const opt = (name) => editor.options.get(name);
    const log = (...args) => { if (opt('debugLog')) console.log('[cymevex]', ...args); };
    const showError = (err) => editor.notificationManager.open({ text: err && err.message ? err.message : String(err), type: 'error' });

    const enableExport = opt('pluginenableexport');
    const buttons = enableExport ? ['cymevex', 'cymevex-export'] : ['cymevex'];

    // Append the buttons to the toolbar; plug-ins initialise before the toolbar renders.
    const has = (s, b) => new RegExp(`(^|\\s)${b}(\\s|$)`).test(s);
    const toolbar = editor.options.get('toolbar');
    if (typeof toolbar === 'string') {
      const missing = buttons.filter((b) => !has(toolbar, b));
      if (missing.length) editor.options.set('toolbar', `${toolbar} | ${missing.join(' ')}`);
    }

    // Calls the add-on's Fetch endpoint and inserts the returned HTML.
    const insert = async (params) => {
      const query = Object.entries(params).map(([k, v]) => `${k}=${encodeURIComponent(v)}`).join('&');
      log('fetch', query);
      const res = await fetch(`/Authentication/Fetch?${query}`, { credentials: 'same-origin' });
      const text = await res.text();
      if (!res.ok) throw new Error(text || `Import failed (${res.status})`);
      editor.insertContent(text);
      log('inserted');
    };

    const open = async (exportMode) => {
      try {
        const token = await getToken(log);
        const extra = opt('pluginextraquerystring');
        const url = (exportMode ? opt('pluginPublishUrl') : opt('pluginBaseUrl')) +
          '?access_token=' + encodeURIComponent(token) +
          (extra ? (extra.startsWith('&') ? extra : '&' + extra) : '');
        const tenantOrigin = new URL(opt('plugintenanturl')).origin;
        const hostcontent = opt('contentReferenceId');
        log('open widget', exportMode ? 'publish' : 'selection');

        let dialog;
        const onMessage = (e) => {
          if (e.origin !== tenantOrigin) return;
          const data = e.data;
          const event = data && data.event;
          if (event !== 'assetSelected' && event !== 'assetExported') return;
          log('message', event, data);
          window.removeEventListener('message', onMessage);
          if (dialog) dialog.close();
          const href = data.asset && data.asset.href;
          const params = event === 'assetExported'
            ? { export: 'true', exporturl: data.export && data.export.image ? data.export.image.normal : '', image: href || '', hostcontent }
            : { image: href || '', hostcontent };
          insert(params).catch(showError);
        };
        window.addEventListener('message', onMessage);
        dialog = editor.windowManager.openUrl({
          title: TITLES[+exportMode],
          url, width: 900, height: 600,
          onClose: () => window.removeEventListener('message', onMessage)
        });
      } catch (err) {
        showError(err);
      }
    };

    editor.ui.registry.addButton('cymevex', {
      icon: 'image', tooltip: TITLES[0], onAction: () => open(false)
    });
    if (enableExport) {
      editor.ui.registry.addButton('cymevex-export', {
        icon: 'upload', tooltip: TITLES[1], onAction: () => open(true)
      });
    }
  });
})();
