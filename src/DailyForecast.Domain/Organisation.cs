using System;

namespace DailyForecast.Domain
{
    /// <summary>
    /// A business or personal profile; its settings seed the plans created for it.
    /// </summary>
    public sealed class Organisation : Document
    {
        public string Name { get; set; } = string.Empty;
        public string CurrencyCode { get; set; } = "GBP";
        public string CountryCode { get; set; } = "GB";
        public ProfileType ProfileType { get; set; }
        public OrganisationSettings Settings { get; set; } = new();
    }
}
