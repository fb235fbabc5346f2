namespace Clients.SailPlay.Enums;

/// <summary>
/// Parsed from the snake_case string status, so "ok" becomes Ok and "error" becomes Error.
/// </summary>
public enum ResponceStatus
{
    Ok,
    Error,
}

/// <summary>
/// Only 409 has a name here; other numeric codes have none.
/// </summary>
public enum ResponceStatusCode
{
    // Два чека в SailPlay с одним номером заказа
    TransactionDuplicateSailPlay = 409,
}
