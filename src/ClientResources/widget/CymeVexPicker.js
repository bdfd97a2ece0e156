// Property editing widget: picks an image in the remote asset library and stores its content id.
// A Dojo AMD module: the edit UI loads it through module.config's dojo paths and creates it as a
// dijit widget with the editor descriptor's EditorConfiguration, sets and reads its value and
// listens to its onChange.
define(['dojo/_base/declare', 'dojo/on', 'dijit/_WidgetBase'], function (declare, on, _WidgetBase) {

  // Opens a popup and resolves with the first matching message; rejects if it is closed first.
  const waitForPopup = (popup, accept) => new Promise((resolve, reject) => {
    if (!popup) return reject(new Error('The window was blocked, allow pop-ups and try again.'));
    let closedTicks = 0;
    const done = (err, data) => {
      window.removeEventListener('message', onMessage);
      clearInterval(timer);
      err ? reject(err) : resolve(data);
    };
    const onMessage = (e) => {
      const data = accept(e);
      if (data) done(null, data);
    };
    // A short grace period lets a message sent just before closing arrive.
    const timer = setInterval(() => {
      if (popup.closed && ++closedTicks > 2) done(new Error('The window was closed.'));
    }, 500);
    window.addEventListener('message', onMessage);
  });

  // Returns an access token; signs in once when the user has none.
  const getToken = async () => {
    const refresh = async () => {
      const res = await fetch('/Authentication/Refresh', { credentials: 'same-origin' });
      const text = (await res.text()).trim();
      if (!res.ok) throw new Error(text || `Token refresh failed (${res.status})`);
      return text;
    };
    let token = await refresh();
    if (token !== 'login') return token;
    await waitForPopup(
      window.open('/Authentication/Login', 'cymevexlogin', 'width=600,height=700'),
      (e) => e.origin === location.origin && e.data && e.data.event === 'cymevexLoggedIn'
    );
    token = await refresh();
    if (token === 'login') throw new Error('Signing in to the asset library failed.');
    return token;
  };

  return declare([_WidgetBase], {
    tenantUrl: '',
    selectionUrl: '',
    fetchUrl: '/Authentication/FetchCF',
    contentReferenceId: '',
    value: null,

    buildRendering: function () {
      this.inherited(arguments);
      this.button = document.createElement('button');
      this.button.type = 'button';
      this.button.className = 'cymevex-pick';
      this.button.textContent = 'Pick from asset library';
      this.status = document.createElement('span');
      this.status.className = 'cymevex-status';
      this.status.setAttribute('role', 'status');
      this.domNode.append(this.button, this.status);
    },

    postCreate: function () {
      this.inherited(arguments);
      this.own(on(this.button, 'click', () => this.pick()));
    },

    // Called with the new content id after a pick.
    onChange: function (value) {},

    setStatus: function (text) {
      // Drop the server's HTML comment (stack trace) from error answers.
      this.status.textContent = String(text || '').replace(/<!--[\s\S]*?-->/g, '').trim();
    },

    pick: async function () {
      const { selectionUrl, tenantUrl, contentReferenceId, fetchUrl } = this;
      this.button.disabled = true;
      this.setStatus('Working…');
      let popup;
      try {
        const token = await getToken();
        const tenantOrigin = new URL(tenantUrl).origin;
        popup = window.open(`${selectionUrl}?access_token=${encodeURIComponent(token)}`, 'cymevexpicker', 'width=900,height=600');
        const data = await waitForPopup(popup, (e) => {
          const d = e.data;
          return e.origin === tenantOrigin && d && d.event === 'assetSelected' ? d : null;
        });
        popup.close();

        this.setStatus('Importing…');
        const href = (data.asset && data.asset.href) || '';
        const res = await fetch(`${fetchUrl}?image=${encodeURIComponent(href)}&hostcontent=${encodeURIComponent(contentReferenceId || '')}`,
          { credentials: 'same-origin' });
        const text = (await res.text()).trim();
        if (!res.ok) throw new Error(text || `Import failed (${res.status})`);

        this.set('value', text);
        this.onChange(text);
        this.setStatus('');
      } catch (err) {
        if (popup && !popup.closed) popup.close();
        this.setStatus(err && err.message ? err.message : err);
      } finally {
        this.button.disabled = false;
      }
    }
  });
});
