/*
 * Builds a browser script that walks the platform's contact-reveal dialog, and turns the message
 * that script posts back into a typed result. The script is injected into the embedded page. It
 * clicks through to the contact panel, reveals the phone and WeChat fields, and always tries to
 * close the dialog before it posts a single FETCH message. Parse then reads that message's JSON
 * body into a RevealResult. The two halves share only the JSON field names ok, phone, wechat, note
 * and trace, so renaming a field on one side breaks the other.
 */
using System;
using System.Text.Json;

namespace PgyBd.Web;

/// <summary>
/// 蒲公英「查看联系方式」的自动化揭示。
///
/// 真实流程（用户已确认）：
///   邀约TA → 弹窗「发起邀约」→ 点「直播合作」→ 点「微信/电话联系」
///        → 弹出「联系方式」页 → 点手机/微信两个小眼睛 → 读出值 → 点「取消」。
///
/// ★绝不点「发起邀约」——那是商务邀约动作，可能产生联系记录、品牌负责人「发名片」
///   给达人甚至建立合作关系，与「只揭示，不沟通」冲突。邀约弹窗若出现必须点「取消」。
///
/// 页面是蒲公英 Vue 单页应用（查询明细 👁 → 联系方式 → 发起邀约），class 为 scoped 哈希
/// （如 data-v-2e2b2129），会随发版变，所以这里【不依赖 class 名】，只用文案定位 +
/// .icon / .info-tel / .info-wechat / .password-display 这类语义 class（相对稳定）。
/// </summary>
public static class PgyContactRevealer
{
    /// <summary>
    /// Every click goes through guard, which aborts the whole run when the element, or its nearest
    /// button, a, div, span or li ancestor, contains a forbidden word. After an abort, waitFor
    /// resolves null on its next tick and each step returns finish with the abort note. waitFor
    /// polls every 200 ms, so a 6000 ms wait calls the finder 31 times before it times out. Values
    /// shorter than five characters are ignored. Any value still holding an asterisk is dropped and
    /// flagged as masked. finish posts FETCH:, the global __id, a colon and the JSON.
    /// </summary>
    public static string BuildRevealJs()
        => @"/* ===== 蒲公英联系方式揭示 =====
   流程：邀约TA → 直播合作 → 微信/电话联系 → 点两个小眼睛 → 读值 → 取消
   ★绝不点「发起邀约」类按钮，见 C# 侧 PgyContactRevealer 的说明。 */

var FORBIDDEN = ['发起邀约','立即邀约','确认邀约','提交邀约','邀约合作','去邀约','一键邀约','批量邀约',
                 '发起合作','邀请合作','立即合作','确认下单','立即下单','提交订单','支付','付款'];
var trace = [];
var aborted = null;

function txt(e){ return (e && e.textContent ? e.textContent : '').trim(); }

/* 穿透 shadowRoot 收集元素（蒲公英部分区块在自定义元素里） */
function allEls(){
  var a = [];
  function walk(root){
    var els; try { els = root.querySelectorAll('*'); } catch(e){ return; }
    for (var i=0;i<els.length;i++){ a.push(els[i]); if (els[i].shadowRoot) walk(els[i].shadowRoot); }
  }
  try { walk(document); } catch(e){}
  return a;
}

function leafExact(t){
  var els = allEls();
  for (var i=0;i<els.length;i++){
    if (els[i].children.length === 0 && txt(els[i]) === t) return els[i];
  }
  return null;
}

/* ★硬拦截：任何要点的元素，自身或最近的可点祖先文案命中禁用词就中止整个流程 */
function guard(el, label){
  if (!el) return true;
  var scope = el;
  try { scope = el.closest('button,a,div,span,li') || el; } catch(e){}
  var s = (txt(el) + ' ' + txt(scope)).toLowerCase();
  for (var i=0;i<FORBIDDEN.length;i++){
    if (s.indexOf(FORBIDDEN[i].toLowerCase()) >= 0){
      aborted = '命中禁用词『' + FORBIDDEN[i] + '』(' + label + ')，已中止';
      return false;
    }
  }
  return true;
}

function clickEl(el, label){
  if (!guard(el, label)) return false;
  try {
    el.click();
    var p = el.parentElement;
    if (p && p.click) { try { p.click(); } catch(e){} }
    trace.push('点击:' + label);
    return true;
  } catch(e){ trace.push('点击失败:' + label + ':' + e.message); return false; }
}

/* 轮询等待：每 200ms 找一次，最多 waitMs。比固定 sleep 可靠得多 */
function waitFor(finder, waitMs, label){
  return new Promise(function(resolve){
    var spent = 0;
    (function tick(){
      if (aborted) return resolve(null);
      var el = null;
      try { el = finder(); } catch(e){}
      if (el) { trace.push('出现:' + label + '(' + spent + 'ms)'); return resolve(el); }
      if (spent >= waitMs) { trace.push('超时:' + label); return resolve(null); }
      spent += 200;
      setTimeout(tick, 200);
    })();
  });
}

function findEyeIcon(cls){
  var els = allEls();
  for (var i=0;i<els.length;i++){
    var e = els[i];
    try {
      if (e.classList && e.classList.contains('icon') &&
          e.closest && e.closest(cls) && e.closest('.password-display')) return e;
    } catch(err){}
  }
  return null;
}

function readValue(cls){
  var els = allEls();
  for (var i=0;i<els.length;i++){
    var e = els[i];
    try {
      if (e.tagName === 'SPAN' && e.closest && e.closest(cls) && e.closest('.password-display')){
        var v = txt(e);
        if (v && v.length >= 5) return v;
      }
    } catch(err){}
  }
  return null;
}

function finish(ok, phone, wechat, note){
  /* ★无论如何都要关掉弹窗：留着弹窗 = 用户手滑就可能点到「发起邀约」 */
  try {
    var cancel = leafExact('取消');
    if (cancel) { cancel.click(); trace.push('已关闭弹窗'); }
    else trace.push('未找到取消按钮');
  } catch(e){ trace.push('关闭弹窗异常:' + e.message); }

  var out = { ok: ok, phone: phone || null, wechat: wechat || null,
              note: note || '', trace: trace.join(' | ') };
  window.chrome.webview.postMessage('FETCH:' + __id + ':' + JSON.stringify(out));
}

(async function(){
  try {
    /* 1) 邀约TA —— 只认完全相等 */
    var yao = leafExact('邀约TA');
    if (!yao){
      trace.push('没找到「邀约TA」');
      return finish(false, null, null, '页面上没有「邀约TA」入口，可能不是达人详情页或页面结构已变');
    }
    if (!clickEl(yao, '邀约TA')) return finish(false, null, null, aborted || '点击「邀约TA」被拒');

    /* 2) 直播合作（等弹窗渲染） */
    var live = await waitFor(function(){ return leafExact('直播合作'); }, 6000, '直播合作');
    if (aborted) return finish(false, null, null, aborted);
    if (live) clickEl(live, '直播合作'); else trace.push('无「直播合作」选项，继续');

    /* 3) 微信/电话联系 */
    var way = await waitFor(function(){
      return leafExact('微信/电话联系') || leafExact('微信/电话');
    }, 6000, '微信电话联系');
    if (aborted) return finish(false, null, null, aborted);
    if (way) clickEl(way, '微信/电话联系'); else trace.push('无「微信/电话联系」选项，继续');

    /* 4) 等联系方式区块出现 */
    var box = await waitFor(function(){
      return findEyeIcon('.info-tel') || findEyeIcon('.info-wechat') ||
             readValue('.info-tel') || readValue('.info-wechat');
    }, 8000, '联系方式区块');
    if (aborted) return finish(false, null, null, aborted);
    if (!box) return finish(false, null, null, '该达人未公开联系方式（弹窗里没有出现联系方式区块）');

    /* 5) 点两个小眼睛揭示 */
    var eyeTel = findEyeIcon('.info-tel');
    if (eyeTel) clickEl(eyeTel, '手机小眼睛'); else trace.push('无手机小眼睛');
    if (aborted) return finish(false, null, null, aborted);

    var eyeWx = findEyeIcon('.info-wechat');
    if (eyeWx) clickEl(eyeWx, '微信小眼睛'); else trace.push('无微信小眼睛');
    if (aborted) return finish(false, null, null, aborted);

    /* 6) 等明文出现（揭示是异步请求，必须等） */
    var phone = null, wechat = null;
    await waitFor(function(){
      phone = readValue('.info-tel');
      wechat = readValue('.info-wechat');
      var pOk = !phone || phone.indexOf('*') < 0;
      var wOk = !wechat || wechat.indexOf('*') < 0;
      return ((phone || wechat) && pOk && wOk) ? true : null;
    }, 8000, '联系方式明文');

    phone = readValue('.info-tel');
    wechat = readValue('.info-wechat');

    /* ★仍带 * 说明没真正揭示（配额/权限/风控），此时【丢弃掩码值】，绝不把 138****1234 当成号码存库 */
    var masked = false;
    if (phone && phone.indexOf('*') >= 0){ phone = null; masked = true; }
    if (wechat && wechat.indexOf('*') >= 0){ wechat = null; masked = true; }

    var note = '';
    if (!phone && !wechat){
      note = masked
        ? '未能揭示（仍是掩码）：可能是联系方式配额用尽、账号无权限或平台限制'
        : '该达人未公开联系方式';
    } else if (masked){
      note = '部分未揭示（另一项仍是掩码）';
    }
    return finish(true, phone, wechat, note);

  } catch(e){
    trace.push('异常:' + (e && e.message ? e.message : String(e)));
    return finish(false, null, null, '揭示流程异常：' + (e && e.message ? e.message : String(e)));
  }
})();";

    /// <summary>
    /// Malformed JSON is reported as a failed result rather than thrown, so a bad message from the
    /// page cannot break the caller.
    /// </summary>
    public static RevealResult Parse(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // Only a JSON true counts, so a missing ok, false, the string "true" or the number 1
            // all give Ok = false.
            var ok = root.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
            // Note and Trace become empty strings when they are absent, whereas Phone and Wechat
            // stay null when they are absent or blank.
            return new RevealResult(
                ok,
                ReadString(root, "phone"),
                ReadString(root, "wechat"),
                ReadString(root, "note") ?? "",
                ReadString(root, "trace") ?? "");
        }
        catch (Exception ex)
        {
            // The raw input is kept as the trace and cut to its first 300 characters, so a
            // 1000-character body keeps characters 0 to 299.
            return new RevealResult(false, null, null, "揭示结果解析失败：" + ex.Message,
                                    json.Length > 300 ? json.Substring(0, 300) : json);
        }
    }

    /// <summary>
    /// Returns the property's text only when the property exists, is a JSON string and is not
    /// whitespace. A JSON null, a number and "  " all map to null, which makes a blank phone read
    /// the same as a value that was never revealed.
    /// </summary>
    internal static string? ReadString(JsonElement e, string name)
        => e.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(p.GetString())
            ? p.GetString()!
            : null;
}

/// <summary>
/// Ok means the script finished its flow, not that a value was found: it can be true with both
/// contact fields null.
/// </summary>
public sealed record RevealResult(bool Ok, string? Phone, string? Wechat, string Note, string Trace);
