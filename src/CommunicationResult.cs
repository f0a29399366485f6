/// <summary>
/// Outcome of a communication call: Success is zero, and two error kinds follow.
/// </summary>
public enum CommunicationResult
{
    Success,
    ResourceError,
    ServiceError
}
