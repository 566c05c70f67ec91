namespace EvteZo.Bll.Services;

/// <summary>One numeric cell of the usage matrix - a count plus, where the feature is a share of a denominator, the basis behind it.</summary>
/// <remarks>
/// Basis is null where the feature has no denominator. Clubs and ClubBasis are a separate counter of clubs, carried alongside <see cref="Used"/> and <see cref="Basis"/>.
/// </remarks>
public record UsageValue(int Used, int? Basis, int? Clubs, int? ClubBasis);

/// <summary>
/// One labelled row of the matrix - a feature and its count per period. Hint is an optional qualifier naming the row's unit basis.
/// </summary>
/// <remarks>
/// Values is one <see cref="UsageValue"/> per served period, parallel by index to <see cref="FeatureUsageReport.Periods"/>.
/// </remarks>
public record UsageRow(string Label, string? Hint, IList<UsageValue> Values);

/// <summary>A titled block of related rows inside the report.</summary>
public record UsageGroup(string Name, IList<UsageRow> Rows);

/// <summary>
/// The feature usage report: the ordered period columns, the groups of rows counted per period, and the groups of current figures shown apart from the periods.
/// </summary>
public record FeatureUsageReport(IList<StatisticsPeriod> Periods, IList<UsageGroup> PeriodGroups, IList<UsageGroup> CurrentGroups);
