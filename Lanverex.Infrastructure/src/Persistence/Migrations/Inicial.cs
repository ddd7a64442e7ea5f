/*
 * Reverts the schema of an EF Core migration by queuing one DropTable operation per table on the
 * MigrationBuilder inside the Down override, which EF Core runs when the database is rolled back
 * past this migration. The queued operations are turned into SQL by the configured provider and
 * executed in the order they were added. Line, item, count, entry and similar tables come first,
 * and a final group from cash_sessions to tax_rates comes last. Dropping a table also deletes its
 * rows, so a rollback discards every record held in these tables.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Lanverex.Infrastructure.Persistence;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace Lanverex.Infrastructure.Persistence.Migrations
{
    public partial class Inicial : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Each call only records an operation on the builder, and nothing reaches the database
            // until EF Core executes the collected operations in this same order.
            migrationBuilder.DropTable(
                name: "account_entries");

            // No schema argument is passed to any of these calls, so every table is looked up in
            // the provider's default schema, and a table kept in another schema would have to be
            // named with one here.
            migrationBuilder.DropTable(
                name: "audit_log");

            migrationBuilder.DropTable(
                name: "branches");

            migrationBuilder.DropTable(
                name: "brands");

            migrationBuilder.DropTable(
                name: "business_profile");

            migrationBuilder.DropTable(
                name: "campaigns");

            migrationBuilder.DropTable(
                name: "cash_movements");

            migrationBuilder.DropTable(
                name: "cash_receipts");

            migrationBuilder.DropTable(
                name: "cash_registers");

            migrationBuilder.DropTable(
                name: "cash_session_counts");

            migrationBuilder.DropTable(
                name: "consumed_authorizations");

            migrationBuilder.DropTable(
                name: "cost_layers");

            migrationBuilder.DropTable(
                name: "coupon_redemptions");

            migrationBuilder.DropTable(
                name: "coupons");

            // customers is dropped in the first block. That only works while no table dropped
            // after it holds a foreign key to it, because a relational database rejects dropping a
            // table that another table still references.
            migrationBuilder.DropTable(
                name: "customers");

            migrationBuilder.DropTable(
                name: "dining_order_items");

            migrationBuilder.DropTable(
                name: "dining_tables");

            migrationBuilder.DropTable(
                name: "dining_zones");

            migrationBuilder.DropTable(
                name: "display_ads");

            migrationBuilder.DropTable(
                name: "document_series");

            migrationBuilder.DropTable(
                name: "einvoice_settings");

            migrationBuilder.DropTable(
                name: "electronic_documents");

            migrationBuilder.DropTable(
                name: "employee_recurring_items");

            migrationBuilder.DropTable(
                name: "employees");

            migrationBuilder.DropTable(
                name: "fraud_alerts");

            migrationBuilder.DropTable(
                name: "gift_card_movements");

            migrationBuilder.DropTable(
                name: "gift_cards");

            migrationBuilder.DropTable(
                name: "held_documents");

            migrationBuilder.DropTable(
                name: "inventory_adjustment_lines");

            migrationBuilder.DropTable(
                name: "inventory_voucher_lines");

            migrationBuilder.DropTable(
                name: "kit_components");

            migrationBuilder.DropTable(
                name: "kitchen_stations");

            migrationBuilder.DropTable(
                name: "kitchen_tickets");

            migrationBuilder.DropTable(
                name: "layaway_lines");

            migrationBuilder.DropTable(
                name: "lot_stock");

            migrationBuilder.DropTable(
                name: "lots");

            migrationBuilder.DropTable(
                name: "loyalty_movements");

            migrationBuilder.DropTable(
                name: "messaging_settings");

            migrationBuilder.DropTable(
                name: "modifier_options");

            migrationBuilder.DropTable(
                name: "numbering_ranges");

            migrationBuilder.DropTable(
                name: "payment_methods");

            migrationBuilder.DropTable(
                name: "payroll_concept_lines");

            migrationBuilder.DropTable(
                name: "payroll_electronic_documents");

            migrationBuilder.DropTable(
                name: "payroll_novelties");

            migrationBuilder.DropTable(
                name: "payroll_payments");

            migrationBuilder.DropTable(
                name: "payroll_settings");

            migrationBuilder.DropTable(
                name: "payroll_years");

            migrationBuilder.DropTable(
                name: "physical_count_lines");

            migrationBuilder.DropTable(
                name: "price_lists");

            migrationBuilder.DropTable(
                name: "price_rules");

            migrationBuilder.DropTable(
                name: "product_barcodes");

            migrationBuilder.DropTable(
                name: "product_kitchen");

            migrationBuilder.DropTable(
                name: "product_presentations");

            migrationBuilder.DropTable(
                name: "product_prices");

            migrationBuilder.DropTable(
                name: "production_lines");

            migrationBuilder.DropTable(
                name: "purchase_entry_lines");

            migrationBuilder.DropTable(
                name: "purchase_order_lines");

            migrationBuilder.DropTable(
                name: "quote_lines");

            migrationBuilder.DropTable(
                name: "report_templates");

            migrationBuilder.DropTable(
                name: "reservations");

            migrationBuilder.DropTable(
                name: "retention_concepts");

            migrationBuilder.DropTable(
                name: "role_permissions");

            migrationBuilder.DropTable(
                name: "sale_draft_lines");

            // sale_lines and sale_payments are dropped well before sales, so neither of them still
            // exists when the sales table is removed.
            migrationBuilder.DropTable(
                name: "sale_lines");

            migrationBuilder.DropTable(
                name: "sale_payments");

            migrationBuilder.DropTable(
                name: "serial_items");

            migrationBuilder.DropTable(
                name: "social_security_entities");

            migrationBuilder.DropTable(
                name: "stock_levels");

            migrationBuilder.DropTable(
                name: "stock_movements");

            migrationBuilder.DropTable(
                name: "stock_transfer_lines");

            migrationBuilder.DropTable(
                name: "supplier_account_entries");

            migrationBuilder.DropTable(
                name: "supplier_payments");

            migrationBuilder.DropTable(
                name: "suppliers");

            migrationBuilder.DropTable(
                name: "terminals");

            migrationBuilder.DropTable(
                name: "time_clock_entries");

            migrationBuilder.DropTable(
                name: "units_of_measure");

            // users is dropped before roles, and role_permissions before both.
            migrationBuilder.DropTable(
                name: "users");

            migrationBuilder.DropTable(
                name: "warehouses");

            // From here to the end is the final group. Any of these tables that a table above
            // references by foreign key must stay after that table, so moving one of these calls
            // higher could make the rollback fail partway.
            migrationBuilder.DropTable(
                name: "cash_sessions");

            // dining_orders follows dining_order_items, dining_tables and dining_zones from the
            // first block.
            migrationBuilder.DropTable(
                name: "dining_orders");

            migrationBuilder.DropTable(
                name: "inventory_adjustments");

            migrationBuilder.DropTable(
                name: "inventory_vouchers");

            // layaways follows layaway_lines for the same child-before-parent reason.
            migrationBuilder.DropTable(
                name: "layaways");

            migrationBuilder.DropTable(
                name: "modifier_groups");

            // payroll_run_lines goes here, after the payroll concept, novelty, payment and
            // electronic document tables. payroll_runs is then left for almost the very end.
            migrationBuilder.DropTable(
                name: "payroll_run_lines");

            migrationBuilder.DropTable(
                name: "physical_counts");

            // products comes after product_barcodes, product_prices, product_presentations,
            // product_kitchen, kit_components, lot_stock and serial_items, which were all dropped
            // earlier.
            migrationBuilder.DropTable(
                name: "products");

            migrationBuilder.DropTable(
                name: "production_batches");

            migrationBuilder.DropTable(
                name: "purchase_entries");

            migrationBuilder.DropTable(
                name: "purchase_orders");

            migrationBuilder.DropTable(
                name: "quotes");

            migrationBuilder.DropTable(
                name: "sale_drafts");

            // sales is dropped only after sale_lines, sale_payments and sale_drafts are gone.
            migrationBuilder.DropTable(
                name: "sales");

            migrationBuilder.DropTable(
                name: "stock_transfers");

            // roles is dropped near the end, once users and role_permissions no longer exist.
            migrationBuilder.DropTable(
                name: "roles");

            // payroll_runs comes after payroll_run_lines, keeping each run table below its lines.
            migrationBuilder.DropTable(
                name: "payroll_runs");

            // categories goes after products, so no product row can still point at a category when
            // it is dropped.
            migrationBuilder.DropTable(
                name: "categories");

            // tax_rates is the last drop. Once it finishes, none of the tables listed in this
            // method remain, and any data they held is lost unless it was backed up before the
            // rollback.
            migrationBuilder.DropTable(
                name: "tax_rates");
        }
    }
}
