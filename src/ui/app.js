'use strict';
// The window's page: profile, connection and update status through the WebView2 bridge of MainForm.

// A VLESS key (vless://UUID@host:port?security=reality&pbk=…&sid=…&sni=…&fp=…&flow=…#name) as the basic layout Engine.Validate accepts.
function vlessConfig(key) {
  const url = new URL(key.trim());
  const q = url.searchParams;
  if (url.protocol !== 'vless:' || !url.username || !url.hostname || !url.port) throw new Error('Некорректный ключ VLESS');
  if (q.get('security') !== 'reality' || !q.get('pbk')) throw new Error('Ключ VLESS без Reality не поддерживается');
  const proxy = {
    type: 'vless', tag: 'proxy', server: url.hostname.replace(/^\[|\]$/g, ''), server_port: Number(url.port),
    uuid: decodeURIComponent(url.username),
    tls: {
      enabled: true, server_name: q.get('sni') || url.hostname,
      utls: { enabled: true, fingerprint: q.get('fp') || 'chrome' },
      reality: { enabled: true, public_key: q.get('pbk'), short_id: q.get('sid') || '' }
    }
  };
  if (q.get('flow')) proxy.flow = q.get('flow');
  return {
    inbounds: [{ type: 'tun', tag: 'tun-in', interface_name: 'dordevia', address: ['172.19.0.1/30'], auto_route: true, strict_route: true }],
    outbounds: [proxy, { type: 'direct', tag: 'direct' }],
    route: { final: 'proxy' }
  };
}

// The config text that Connect sends: a JSON config as it is, a VLESS key converted.
function configText(profile) {
  const text = profile.trim();
  return text.startsWith('{') ? text : JSON.stringify(vlessConfig(text));
}

if (typeof module !== 'undefined') module.exports = { vlessConfig, configText };

if (typeof document !== 'undefined') {
  const $ = id => document.getElementById(id);
  const pending = new Map();
  let next = 0, state = { phase: 'stopped' }, version = '', saved = null;
  const phases = { connected: 'VPN подключён', starting: 'Подключение...', reconnecting: 'Восстановление VPN', 'waiting-network': 'Ожидание интернета',
    degraded: 'Сервер не отвечает', error: 'Ошибка VPN', stopping: 'Отключение...', stopped: 'VPN отключён' };
  const statuses = { none: 'профиль не сохранён', current: 'профиль актуален', update_required: 'профиль нужно обновить', access_disabled: 'доступ отключён', unknown: 'профиль не найден' };

  function call(method, payload) {
    const id = ++next;
    return new Promise((resolve, reject) => {
      pending.set(id, { resolve, reject });
      window.chrome.webview.postMessage({ id, method, payload: payload || {} });
    });
  }

  window.chrome.webview.addEventListener('message', e => {
    const message = e.data;
    if (message.type === 'state') { show(message.payload); return; }
    const waiting = pending.get(message.id);
    if (!waiting) return;
    pending.delete(message.id);
    if (message.ok) waiting.resolve(message.result); else waiting.reject(new Error(message.error));
  });

  function show(value) {
    state = value || { phase: 'stopped' };
    $('phase').textContent = phases[state.phase] || state.phase;
    $('error').textContent = state.message || '';
    const details = [];
    if (state.delay > 0) details.push('задержка ' + state.delay + ' мс');
    if (state.upload != null) details.push('отправлено ' + state.upload + ' Б');
    if (state.download != null) details.push('получено ' + state.download + ' Б');
    if (state.protocol) details.push('протокол ' + state.protocol);
    if (state.dnsProvider) details.push('DNS ' + state.dnsProvider);
    if (state.recoveryAttempt > 0) details.push('попытка восстановления ' + state.recoveryAttempt);
    if (state.retryAfterMs > 0) details.push('повтор через ' + Math.ceil(state.retryAfterMs / 1000) + ' с');
    $('details').textContent = details.join(' · ');
  }

  function act(button, action) {
    $(button).addEventListener('click', async () => {
      $('error').textContent = '';
      try { await action(); } catch (error) { $('error').textContent = error.message; }
    });
  }

  async function sha256(text) {
    const hash = await crypto.subtle.digest('SHA-256', new TextEncoder().encode(text));
    return Array.from(new Uint8Array(hash), b => b.toString(16).padStart(2, '0')).join('');
  }

  function decodeQr(dataUrl) {
    return new Promise((resolve, reject) => {
      const image = new Image();
      image.onload = () => {
        const canvas = document.createElement('canvas');
        canvas.width = image.naturalWidth; canvas.height = image.naturalHeight;
        const context = canvas.getContext('2d');
        context.drawImage(image, 0, 0);
        const code = jsQR(context.getImageData(0, 0, canvas.width, canvas.height).data, canvas.width, canvas.height);
        if (code) resolve(code.data); else reject(new Error('QR-код не найден'));
      };
      image.onerror = () => reject(new Error('Не удалось открыть изображение'));
      image.src = dataUrl;
    });
  }

  act('clipboard', async () => { $('profile').value = await call('clipboard'); });
  act('file', async () => { const text = await call('file', { image: false }); if (text != null) $('profile').value = text; });
  act('qr', async () => { const image = await call('file', { image: true }); if (image != null) $('profile').value = await decodeQr(image); });
  act('save', async () => {
    const profile = $('profile').value.trim();
    configText(profile);
    await call('save', { stored: JSON.stringify({ profile }) });
    saved = profile;
    $('profile-note').textContent = 'Профиль сохранён';
  });
  act('connect', async () => {
    const config = configText($('profile').value);
    if (['connected', 'starting', 'reconnecting', 'degraded', 'waiting-network'].includes(state.phase))
      await call('stop', { reconfigure: true, connectionGeneration: state.connectionGeneration });
    await call('start', { config, connectionGeneration: state.connectionGeneration });
  });
  act('disconnect', () => call('stop'));
  act('updatesPage', () => call('updatesPage'));
  act('portal', () => call('portal'));
  $('check').addEventListener('click', async () => {
    $('updates-error').textContent = '';
    try {
      const payload = saved ? { profile_key: await sha256(saved), profile_config: await sha256(configText(saved)) } : {};
      const answer = await call('updateStatus', payload);
      const behind = answer.latest_version !== version ? 'доступна версия ' + answer.latest_version : 'установлена последняя версия';
      $('updates').textContent = 'Версия ' + version + ': ' + behind + ' (минимальная ' + answer.minimum_version + '); ' + (statuses[answer.profile_status] || answer.profile_status) +
        (answer.profile_reason !== 'none' ? ' (' + answer.profile_reason + ')' : '');
    } catch (error) { $('updates').textContent = ''; $('updates-error').textContent = error.message; }
  });

  call('ready').then(ready => {
    $('platform-label').textContent = String(ready.platform).toUpperCase();
    version = $('version').textContent = ready.version;
    if (ready.profile) { saved = JSON.parse(ready.profile).profile || ''; $('profile').value = saved; $('profile-note').textContent = 'Сохранённый профиль'; }
    show(ready.status);
  }, error => { $('error').textContent = error.message; });
}
