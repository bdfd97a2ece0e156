// Drives the example's editor page in headless Chromium as an editor would: the cymevex button,
// the login popup that reports back and closes, the tenant's selection widget, and the image that
// ends up in the editor, then the image property's picker widget as Dojo created it. BrowserTests
// runs it with the example's URL and the asset to choose, and reads the inserted image's src, the
// status after a closed popup, and the widget's value.
import { chromium } from 'playwright-core';

const [site, asset] = process.argv.slice(2);
const browser = await chromium.launch({
  executablePath: process.env.CHROMIUM ?? '/usr/bin/chromium',
  args: ['--no-sandbox', '--disable-gpu', '--disable-quic', '--no-first-run', '--disable-background-networking', '--disable-component-update', '--disable-sync'],
});
try {
  const page = await browser.newPage();
  page.setDefaultTimeout(30000);
  await page.goto(site + '/signin');
  await page.fill('input[name=user]', 'browser-user');
  await Promise.all([page.waitForURL(site + '/'), page.click('button')]);

  await page.goto(site + '/editor');
  const popup = page.waitForEvent('popup');
  await page.click('button[aria-label="Insert image from asset library"]');
  const login = await popup;
  await login.waitForEvent('close');

  const widget = await (await page.waitForSelector('.tox-dialog iframe')).contentFrame();
  await widget.click(`.asset[data-href*="${asset}"]`);
  const src = await page.frameLocator('.tox-edit-area iframe').locator('img.cymevex-img').getAttribute('src');

  // The image property's picker widget: a popup closed without a choice, then the selection widget
  // in a popup and the content id as the widget's value.
  const pick = '#picker > [widgetid] button.cymevex-pick';
  const closed = page.waitForEvent('popup');
  await page.click(pick);
  await (await closed).close();
  await page.waitForFunction(() => document.querySelector('.cymevex-status').textContent !== 'Working…');
  const status = await page.textContent('.cymevex-status');

  const picker = page.waitForEvent('popup');
  await page.click(pick);
  await (await picker).click(`.asset[data-href*="${asset}"]`);
  await page.waitForFunction(() => /^\d+$/.test(document.getElementById('image').textContent));
  const image = await page.evaluate(() => new Promise((resolve) => require(['dijit/registry'],
    (registry) => resolve(registry.byNode(document.querySelector('#picker > [widgetid]')).get('value')))));
  console.log(JSON.stringify({ src, status, image, shown: await page.textContent('#image') }));
} finally {
  await browser.close();
}
