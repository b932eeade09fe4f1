namespace Oblatix.ManicTime.Shared;

/// <summary>Answered as 404.</summary>
public class NotFoundException(string message) : Exception(message);

/// <summary>Answered as 400.</summary>
public class OperationValidationException(string message) : Exception(message);
