/*
 * Records incoming payments as cash receipts on a register's open session, and turns stored
 * receipts into DTOs for display. ReceivePaymentAsync checks the method and reference, draws a
 * receipt number and adds the receipt to data. MapReceiptsAsync looks up customer names in one
 * batched query.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Sales;
namespace Lanverex.Application.Retail;
public sealed partial class CommercialService {
/// <summary>
/// Only cash, card or transfer pass. The configured method is chosen by MethodId when given,
/// otherwise by the first config of the same kind. For cards the reference is the ApprovalCode,
/// falling back to Reference. The apply callback runs before the number is drawn, so a throw there
/// uses no receipt number. Tendered defaults to Amount. The receipt is added to data but not saved
/// here.
/// </summary>
public async Task<CashReceipt> ReceivePaymentAsync(ReceivePaymentRequest r,CancellationToken ct,Action<decimal>? apply=null,ReceiptPurpose purpose=ReceiptPurpose.CreditPayment,Guid? customerId=null,Guid? targetId=null,string? targetNumber=null,Actor? actor=null){ if(r.Method!=PayMethod.Cash&&r.Method!=PayMethod.Card&&r.Method!=PayMethod.Transfer) throw new AppException(AppErrorKind.Validation,"receipt.method","Los abonos se reciben en efectivo, tarjeta o transferencia.");var session=await OpenSessionAsync(r.RegisterId,ct);var registeredMethods=await data.ListAsync(data.Query<PaymentMethodConfig>(),ct);var selected=r.MethodId is Guid methodId?registeredMethods.FirstOrDefault(m=>m.Id==methodId):registeredMethods.FirstOrDefault(m=>m.Kind==(PaymentMethod)r.Method);if(selected?.RequiresReference==true&&string.IsNullOrWhiteSpace(r.Method==PayMethod.Card?r.ApprovalCode??r.Reference:r.Reference))throw new AppException(AppErrorKind.Validation,"payment.reference_required","Digite la referencia de "+selected.Name+".");apply?.Invoke(r.Amount);var cn=await numbers.NextAsync(SeriesKind.CashReceipt,ct);var reference=r.Method==PayMethod.Card?r.ApprovalCode??r.Reference:r.Reference;var rc=new CashReceipt(cn,session.Id,session.BranchId,clock.UtcNow,purpose,customerId,targetId,targetNumber,(PaymentMethod)r.Method,selected?.Name??r.Method.ToString(),r.Amount,r.Tendered??r.Amount,reference,actor!.UserId,actor.DisplayName,r.Note);data.Add(rc);return rc; }
/// <summary>
/// Distinct customer ids are fetched in one query. Change is Tendered minus Amount, so tendered 50
/// on amount 42 gives 8. An unknown customer yields a null name, and a null TargetNumber becomes
/// "".
/// </summary>
public async Task<IReadOnlyList<ReceiptDto>> MapReceiptsAsync(IReadOnlyList<CashReceipt> receipts,CancellationToken ct){var cids=receipts.Where(r=>r.CustomerId.HasValue).Select(r=>r.CustomerId!.Value).Distinct().ToList();var customers=(await data.ListAsync(data.Query<Customer>().Where(c=>cids.Contains(c.Id)).Select(c=>new{c.Id,c.Name}),ct)).ToDictionary(c=>c.Id,c=>c.Name);return receipts.Select(receipt=>new ReceiptDto(receipt.Id,receipt.Number,receipt.IssuedUtc,PurposeLabel(receipt.Purpose),receipt.TargetNumber??"",(PayMethod)receipt.Method,receipt.MethodName,receipt.Amount,receipt.Tendered-receipt.Amount,receipt.Reference,receipt.UserName,receipt.CustomerId.HasValue&&customers.TryGetValue(receipt.CustomerId.Value,out var customerName)?customerName:null,receipt.Note)).ToList();}
}
