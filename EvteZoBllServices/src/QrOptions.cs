namespace EvteZo.Bll;

public class QrOptions
{
    /// <summary>
    /// Name of the configuration section these options bind from.
    /// </summary>
    public const string SectionName = "Qr";
    /// <summary>Shared secret embedded in all table QRs. Set to a long random string in production configuration.</summary>
    public string Secret { get; set; } = "dev-only-change-me-please-32+chars-secret";
}
