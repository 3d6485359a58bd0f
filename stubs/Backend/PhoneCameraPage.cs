// Stand-in for the backend's phone-camera pages (the product relays the phone's camera over WebRTC; this plain stand-in
// relays JPEG frames over HTTP instead). /phone-camera/<id>/phone#<phoneToken> opens the phone's camera and uploads
// frames; /phone-camera/<id>/desktop#<desktopToken> is what the camera assistant shows in WebView2: it posts
// {type:"phone-session", state, expires_at} to the host, answers window.__calrenixCaptureFrame(w, h, quality, format)
// with the latest frame as a data URL and passes window.send(command) (quality settings) on to the phone.
// Browsers open a phone camera only on https or localhost.
static class PhoneCameraPage
{
    public const string Html = """
<!doctype html>
<html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
<title>DRADEREX 手机摄像头</title>
<style>html,body{margin:0;height:100%;background:#000;color:#fff;font-family:sans-serif}
#v{width:100%;height:100%;object-fit:contain}#m{position:fixed;left:8px;bottom:8px}</style></head>
<body><video id="v" autoplay playsinline muted hidden></video><img id="i" hidden><div id="m"></div>
<script>
const [, id, role] = location.pathname.match(/\/phone-camera\/([^/]+)\/(desktop|phone)/);
const api = '/api/phone-camera/' + id, token = location.hash.slice(1), m = document.getElementById('m');
if (role === 'desktop') {
  const img = document.getElementById('i'); img.id = 'v'; img.hidden = false;
  let state = '';
  window.send = c => fetch(api + '/command?token=' + token, { method: 'POST', body: c });
  window.__calrenixCaptureFrame = (w, h, q, f) => {
    if (!img.naturalWidth) return '';
    const c = document.createElement('canvas'); c.width = w; c.height = h;
    const s = Math.max(w / img.naturalWidth, h / img.naturalHeight), dw = img.naturalWidth * s, dh = img.naturalHeight * s;
    c.getContext('2d').drawImage(img, (w - dw) / 2, (h - dh) / 2, dw, dh);
    return c.toDataURL('image/' + f, q);
  };
  async function tick() {
    let s = 'error', expires;
    try {
      const r = await fetch(api + '/frame?token=' + token, { cache: 'no-store' });
      expires = Number(r.headers.get('X-Expires-At')) || undefined;
      if (r.status === 410) s = 'expired';
      else if (r.status === 204) s = state === 'connected' || state === 'reconnecting' ? 'reconnecting' : 'waiting';
      else if (r.ok) {
        const u = URL.createObjectURL(await r.blob());
        img.onload = () => URL.revokeObjectURL(u); img.src = u;
        s = 'connected';
      }
    } catch { }
    if (s !== state) { state = s; m.textContent = s; window.chrome?.webview?.postMessage(JSON.stringify({ type: 'phone-session', state: s, expires_at: expires })); }
    if (s !== 'expired') setTimeout(tick, s === 'connected' ? 60 : 1000);
  }
  tick();
} else {
  const v = document.getElementById('v'), c = document.createElement('canvas');
  let command = 'settings-hd-30'; // the camera assistant's first phone mode is HD
  v.hidden = false;
  async function loop() {
    const hd = command.includes('-hd-'), fps = Number(command.split('-')[2]) || 30;
    c.width = hd ? 1080 : 720; c.height = Math.round(c.width * v.videoHeight / Math.max(v.videoWidth, 1));
    c.getContext('2d').drawImage(v, 0, 0, c.width, c.height);
    const blob = await new Promise(r => c.toBlob(r, 'image/jpeg', hd ? 0.85 : 0.65));
    try {
      const r = await fetch(api + '/frame?token=' + token, { method: 'POST', body: blob });
      if (r.status === 410) { m.textContent = '会话已过期'; return; }
      if (r.ok) { command = (await r.text()) || command; m.textContent = ''; } else m.textContent = '上传失败 ' + r.status;
    } catch (e) { m.textContent = '网络错误'; }
    setTimeout(loop, 1000 / fps);
  }
  navigator.mediaDevices.getUserMedia({ video: { facingMode: 'environment' }, audio: false })
    .then(s => { v.srcObject = s; v.onloadeddata = loop; })
    .catch(e => m.textContent = '无法打开摄像头：' + e.message);
}
</script></body></html>
""";
}
