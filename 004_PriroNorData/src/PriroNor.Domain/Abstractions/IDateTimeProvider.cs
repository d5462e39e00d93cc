/*
 * Supplies the current UTC time behind an interface; the system implementation reads
 * DateTime.UtcNow.
 */
namespace PriroNor.Domain.Abstractions;

public interface IDateTimeProvider
{
    DateTime UtcNow { get; }
}

public sealed class SystemDateTimeProvider : IDateTimeProvider
{
    public DateTime UtcNow => DateTime.UtcNow;
}
