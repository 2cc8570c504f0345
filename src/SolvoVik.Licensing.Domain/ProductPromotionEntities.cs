namespace SolvoVik.Licensing.Domain;

/// <summary>Commercial form of a licence plan.</summary>
public enum LicenceModel { FreeTrial = 0, Perpetual = 1, Subscription = 2 }

/// <summary>Current lifecycle state of a licence.</summary>
public enum LicenceStatus { Active = 0, Expired = 1, Revoked = 2, Suspended = 3 }

/// <summary>Supported licence billing periods.</summary>
public enum BillingPeriod { None = 0, Monthly = 1, Annual = 2 }

/// <summary>Supported feature value types.</summary>
public enum FeatureValueType { Boolean = 0, Integer = 1, Decimal = 2, String = 3 }

/// <summary>Dashboard audience for a promotion.</summary>
public enum PromotionAudience { All = 0, Business = 1, Personal = 2 }

/// <summary>Browser measurement type.</summary>
public enum PromotionInteractionType { Impression = 0, Click = 1 }

/// <summary>Affiliate activity type.</summary>
public enum AffiliateEventType
{
    LinkVisited = 0,
    TrialStarted = 1,
    LicencePurchased = 2,
    LicenceActivated = 3
}

/// <summary>State of a Stripe payment transaction.</summary>
public enum PaymentTransactionStatus
{
    Pending = 0,
    Paid = 1,
    Refunded = 2,
    Reversed = 3,
    Failed = 4
}
