/// <summary>
/// Carries the fields of one refund request, including a confirmation flag.
/// </summary>
internal record RefundInput(decimal Amount, string Method, string Reason, string RequestId, bool Confirm);
