namespace Lanverex.Contracts;

// scaleValueIsPrice: el valor del código de barras de una balanza es PRECIO si true, PESO si false.
public sealed record RetailSettingsDto(ValuationKind Valuation, int ScalePrefixFrom, int ScalePrefixTo, int ScalePluDigits, bool ScaleValueIsPrice,
    string CustomerDisplayMessages, int ExpiryWarningDays, decimal SuggestedTipPercent = 10m, int KitchenWarnMinutes = 15, int KitchenLateMinutes = 25,
    bool LoyaltyEnabled = false, decimal LoyaltyAmountPerPoint = 1000m, decimal LoyaltyPointValue = 10m, int LoyaltyMinRedeem = 100,
    bool CounterSalesEnabled = false, bool AskGuests = false, bool GroupSameProducts = true, bool KitchenSendOnBill = false,
    KitchenOutputKind KitchenOutput = KitchenOutputKind.Both,
    SellerModeKind SellerMode = SellerModeKind.Off, PosCustomerKind PosCustomer = PosCustomerKind.FinalConsumer,
    Guid? DefaultCustomerId = null, string? DefaultCustomerName = null);
