namespace EvteZo.Bll.Services;

/// <summary>A named date range used as the basis for the statistics.</summary>
public record StatisticsPeriod(string Name, DateOnly From, DateOnly To);

/// <summary>Revenue of a single currency within a statistics period.</summary>
public record CurrencyRevenue(string Currency, decimal Total, int Events, decimal AveragePerEvent);
