namespace PgyBd.Core.Domain;

/// <summary>聚光平台的一个 B 端达人。字段严格来自「类目排行榜」API 抓包验证（见 docs/api-capture.md）。</summary>
public sealed class PgyTalent
{
    public long Id { get; set; }                 // SQLite 自增
    public string HostId { get; set; } = "";     // 唯一键 host_id；绝不用昵称/联系方式去重
    public string Nickname { get; set; } = "";

    public string? RedId { get; set; }
    public string? Avatar { get; set; }
    public string? Gender { get; set; }          // 平台原文
    public int? Fans { get; set; }
    public string? City { get; set; }
    public string? Province { get; set; }

    // 场均销售额：API 给「元数值 + 分档文案」两路
    public long? SaleAmountAvg { get; set; }     // 类目场均(元) — 采集门槛用它
    public string? SaleAmountTier { get; set; }  // 类目场均档(文案) — 仅展示，口径与上面不同（92W vs 300-500万）
    public string? CustomerUnitPrice { get; set; }
    public int? RecentLiveCount { get; set; }    // 近3月场次
    public int? NoteReadMedian { get; set; }     // 笔记中位阅读

    // v1.1 增订字段（均为「类目排行榜」API 已返回的真实字段，见 docs/api-capture.md）
    public int? LiveViewerNum { get; set; }      // 场观
    public int? AvgLiveViewer { get; set; }      // 场均观众
    public int? MaxOnline { get; set; }          // 峰值在线
    public double? ActiveFansRate { get; set; }  // 活跃粉丝占比(0~1)
    public int? NoteEngageMedian { get; set; }   // 笔记中位赞评
    public int? Grade { get; set; }              // 蒲公英等级
    public string? ContentTags { get; set; }     // 内容标签（/ 拼接）
    public string? BrandGmvTier { get; set; }    // 定制品GMV（文案分档）
    public string? MaxLiveIncomeTier { get; set; } // 单场直播收入峰值（文案分档）
    public string? LivePlanTitle { get; set; }   // 近期计划标题：有开播计划 = 高转化可控；全空 = 主要靠自然涨粉出单
    public DateTime? LivePlanAt { get; set; }    // 最近一条标题的发布时间
    public string? LivePlanReserve { get; set; } // 直播预约日期/频次（文案，如「本月直播3次」）

    public int? Ranking { get; set; }            // 榜内真实名次
    public int? RankingTimes { get; set; }

    public string? Categories { get; set; }      // top2 类目（/ 拼接）
    public string? Persona { get; set; }         // 主播人设

    // 邀约字段 v1 不用，先存（v2 邀约与私信闭环）
    public long? InvitationId { get; set; }
    public string? UninvitableReason { get; set; }

    public string? Source { get; set; }          // query_period | paged_search | match_auto | match_click

    /// <summary>采集时刻(UTC)。推送时作 srcAt — 绝不用「推送时刻」顶替，那会让 48h 过期判定失真。</summary>
    public DateTime CollectedAt { get; set; }
    public DateTime? ContactAt { get; set; }
    public string? ContactNote { get; set; }
    /// <summary>兜底塞不出专列的杂项字段(camelCase JSON)，给 JS 展板用。</summary>
    public string? ExtraJson { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}

/// <summary>挖出来的联系方式。与 PgyTalent 解耦，按 HostId 关联。</summary>
public sealed class PgyTalentContact
{
    public string HostId { get; set; } = "";
    public string? Phone { get; set; }
    public string? Wechat { get; set; }
    public DateTime RevealedAt { get; set; }
}
