/// <summary>
/// Immutable positional records carry a second-hand purchase's seller, item, amount and receipt
/// details, and a cancellation's version and reason.
/// </summary>
record SecondHandInput(string RequestId, string PurchaseDate, string SellerName, string SellerPhone, string SellerAddress, string Category, string Brand, string Model, string Serial, string Condition, string Description, string Accessories, decimal Amount, string PaymentNote, string ReceivedBy, string Notes);
/// <summary>
/// Record equality compares Version and Reason by value.
/// </summary>
record CancelSecondHand(int Version, string Reason);
