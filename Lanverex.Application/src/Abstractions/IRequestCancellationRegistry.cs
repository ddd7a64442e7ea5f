/*
 * Contract for cancelling the requests registered under one actor id.
 */
namespace Lanverex.Application.Abstractions;

public interface IRequestCancellationRegistry
{
    void CancelActor(Guid actorId);
}
