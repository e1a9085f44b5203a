using PgyBd.Core.Domain;

namespace PgyBd.Core.Text;

/// <summary>「类目排行榜」一页：总数 + 本页达人。</summary>
public sealed record RankPage(int Total, IReadOnlyList<PgyTalent> Items);

/// <summary>Ark 买手列表一页：总数、总页数、分页种子 + 本页达人。</summary>
public sealed record BuyerPage(long Total, int PageTotal, long Seed, IReadOnlyList<PgyTalent> Items);
