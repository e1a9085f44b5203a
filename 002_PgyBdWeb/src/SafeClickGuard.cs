/*
 * Classifies button text as dangerous or as explicitly safe, and builds a script that clicks an
 * element only when its text matches exactly and passes the same blacklist. The blacklist always
 * wins: IsExplicitlySafe calls IsDangerous first, and the generated script repeats the check
 * inside the page.
 */
using System;

namespace PgyBd.Web;

/// <summary>
/// 点击黑白名单守卫。
///
/// ★铁律：点击黑名单不可绕过，本类不提供 bypass 参数。
/// </summary>
public static class SafeClickGuard
{
    /// <summary>黑名单优先。含子串即视为危险。</summary>
    private static readonly string[] Blacklist =
    {
        // ★蒲公英的「发起邀约」是一次【商务邀约动作】——可能产生邀约记录、发名片、甚至建立合作关系。
        //   本工具的定位是「只揭示联系方式」，绝不能碰商务操作，故整组冻结。
        "发起邀约", "立即邀约", "确认邀约", "邀约合作", "去邀约", "一键邀约", "批量邀约",
        "发起合作", "邀请合作", "建立合作", "发起沟通", "立即合作", "确认下单", "立即下单",
        "发送", "发出", "发起", "发名片", "发送名片", "发消息",
        "邀请", "邀约",
        "确认", "确定", "提交", "下单", "支付", "付款", "同意", "接受",
        "删除", "解绑", "解除",
        "send", "submit", "confirm", "invite", "invitation",
        "pay", "order", "delete", "agree", "accept"
    };

    /// <summary>白名单：精确等于才允许，需调用处显式声明（避免误扫到「邀约」这类字样）。</summary>
    private static readonly string[] Whitelist =
    {
        "取消", "关闭", "返回", "我知道了", "知道了", "下一页", "上一页", "展开", "收起", "查看详情", "详情"
    };

    public static bool IsDangerous(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Matching is a case-insensitive substring search, so broad entries such as 确认 or order
        // flag any longer label that contains them. For example, 确认取消 is dangerous even though 取消
        // is whitelisted.
        var t = text.Trim().ToLowerInvariant();
        foreach (var w in Blacklist)
            if (t.Contains(w.ToLowerInvariant())) return true;
        return false;
    }

    public static bool IsExplicitlySafe(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        if (IsDangerous(text)) return false;
        // A whitelist entry must equal the trimmed text, so 查看详情 passes but 查看详情页 does not.
        var t = text.Trim();
        foreach (var w in Whitelist)
            if (string.Equals(t, w, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    /// <summary>
    /// 生成「按文本点击」的安全版 JS：只点【文本完全等于 target】的叶子元素。
    /// ★这能杜绝把「发起邀约」误点成「邀约」一类的误伤。
    /// </summary>
    public static string SafeClickByTextJs(string exactText)
    {
        // 转义反斜杠和单引号，防止拼坏 JS
        var target = exactText.Replace("\\", "\\\\").Replace("'", "\\'");
        // Entries are lowercased here so the script can compare them against the lowercased
        // element text.
        var blk = string.Join(",", Blacklist.Select(
            w => "'" + w.Replace("'", "\\'").ToLowerInvariant() + "'"));
        // The script returns a status string: REFUSED:not-found when no leaf has exactly the
        // target text, REFUSED:danger-word when that text holds a blacklist word,
        // REFUSED:inside-form when the element sits within a form, and CLICKED otherwise. Only the
        // first matching leaf is ever clicked.
        return @"(function(){
  var target='" + target + @"';
  var blk=[" + blk + @"];
  function t(e){return (e.textContent||'').trim();}
  /* 穿透 shadowRoot 收集所有元素（蒲公英部分区块在自定义元素里） */
  function all(){var a=[];function w(r){var els=r.querySelectorAll('*');for(var i=0;i<els.length;i++){a.push(els[i]);if(els[i].shadowRoot)w(els[i].shadowRoot);}}try{w(document);}catch(e){}return a;}
  var el=all().filter(function(e){return e.children.length===0&&t(e)===target;})[0];
  if(!el) return 'REFUSED:not-found';
  var low=t(el).toLowerCase();
  for(var i=0;i<blk.length;i++){ if(low.indexOf(blk[i])>=0) return 'REFUSED:danger-word'; }
  if(el.closest&&el.closest('form')) return 'REFUSED:inside-form';
  try{ el.click(); return 'CLICKED'; }catch(e){ return 'REFUSED:'+e.message; }
})();";
    }
}
