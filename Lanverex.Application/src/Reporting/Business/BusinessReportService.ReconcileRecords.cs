/*
 * Private records that hold reconciliation results: a difference between an operation amount and a
 * ledger amount, a per-concept total with its differences, and a sale paired with its document
 * strings.
 */
using System;
using System.Collections.Generic;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Sales;
using Microsoft.Extensions.DependencyInjection;

namespace Lanverex.Application.Reporting.Business;

public sealed partial class BusinessReportService {
	private sealed partial record Difference(string Cause, string Document, string Kind, DateOnly? Date, string Party, decimal Operation, decimal Ledger) {
		/// <summary>
		/// Ledger minus Operation, so positive when the ledger is higher: Operation 100 and Ledger
		/// 95 give -5.
		/// </summary>
		public decimal Amount => Ledger - Operation;
	}

	private sealed record Reconciled(string Concept, string Account, decimal Operation, decimal Ledger, List<Difference> Items, int Rounded, decimal RoundedAmount);

	/// <summary>
	/// Pairs a Sale with five document reference strings.
	/// </summary>
	private sealed record BookSale(Sale Sale, string Document, string Control, string CreditNote, string Affected, string Z);
}
