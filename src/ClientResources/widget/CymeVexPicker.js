// Property editing widget: picks an image in the remote asset library and stores its content id.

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

export default class CymeVexPicker {
  constructor(input, settings) {
    this.input = input;
    this.settings = { contentReferenceId: '', fetchUrl: '/Authentication/FetchCF', ...settings };

    this.button = document.createElement('button');
    this.button.type = 'button';
    this.button.className = 'cymevex-pick';
    this.button.textContent = 'Pick from asset library';
    this.status = document.createElement('span');
    this.status.className = 'cymevex-status';
    this.status.setAttribute('role', 'status');
    input.after(this.button, this.status);

    this.button.addEventListener('click', () => this.pick());
  }

  setStatus(text) {
    // Drop the server's HTML comment (stack trace) from error answers.
    this.status.textContent = String(text || '').replace(/<!--[\s\S]*?-->/g, '').trim();
  }

  async pick() {
    const { selectionUrl, tenantUrl, contentReferenceId, fetchUrl } = this.settings;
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

      this.input.value = text;
      this.input.dispatchEvent(new Event('change', { bubbles: true }));
      this.setStatus('');
    } catch (err) {
      if (popup && !popup.closed) popup.close();
      this.setStatus(err && err.message ? err.message : err);
    } finally {
      this.button.disabled = false;
    }
  }
}
