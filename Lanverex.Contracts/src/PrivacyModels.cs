/*
 * Plain immutable records carry privacy data: a holder's data request with its kind and received
 * date, the answer to it with its date, and a summary listing data processors with open and
 * overdue request counts.
 */
namespace Lanverex.Contracts;

public sealed record SaveDataRequestRequest(
    DataRequestType Kind,
    string HolderName,
    string HolderDocument,
    string Contact,
    string Details,
    DateOnly ReceivedOn);

public sealed record AnswerDataRequestRequest(string Answer, DateOnly AnsweredOn);

public sealed record DataProcessorDto(string Name, string Data, string Purpose);

public sealed record PrivacyOverviewDto(IReadOnlyList<DataProcessorDto> Processors, int OpenRequests, int OverdueRequests);
