/*
 * Enums for campaign audiences and channels, coupon discount kinds and gift card types.
 */
namespace Lanverex.Contracts;

public enum CampaignAudienceKind
{
    AllWithConsent = 1,
    RecentBuyers = 2,
    WithPoints = 3
}

public enum CampaignChannelKind
{
    Email = 1,
    WhatsApp = 2
}

public enum CouponType
{
    Percent = 1,
    Amount = 2
}

public enum GiftCardType
{
    GiftCard = 1,
    Voucher = 2
}
