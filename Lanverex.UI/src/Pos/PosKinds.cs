namespace Lanverex.UI.Pos;

/// <summary>The panel open over the till; None, the sale itself.</summary>
public enum PosPanel
{
    None, Payment, Cash, Customer, Held, Layaways, Quotes, Receipt, GiftCard, AccountPayment,
    AskPrice, LineDiscount, TotalDiscount, Presentations, Variants, Serials, ScaleTickets,
    Availability, SwitchCashier,
    // The till's own panels: the line prompts, returns and reprints, the drawer, the help and the coupon.
    Quantity, Price, Return, Reprint, Drawer, Help, Coupon
}

/// <summary>What the line prompt asks for.</summary>
public enum LinePromptMode { Quantity, Price, AskPrice, LineDiscount, TotalDiscount }

/// <summary>How the till matches what is typed: any word, the words in order, or the exact name.</summary>
public enum PosSearchMode { Broad, Phrase, Exact }

/// <summary>Where the sale and the product grid stand on the till.</summary>
public enum PosArrangement { Standard, Mirrored }

/// <summary>Where the category tabs go.</summary>
public enum PosCategoryPlacement { Top, Side }

/// <summary>Size of the product cards.</summary>
public enum PosCardSize { Small, Normal, Large }
