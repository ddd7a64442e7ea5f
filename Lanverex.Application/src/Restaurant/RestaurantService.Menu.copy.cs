/*
 * Builds the restaurant menu for the actor's tenant and company, and prepares audit data for order
 * items. GetMenuAsync loads active products, categories, kitchen info, category links and modifier
 * groups, plus per-product menu ids, price rules, the business profile and a currency conversion.
 * It then joins them in memory into product and category DTOs that carry converted prices and a
 * contextual price. BuildModifierSummariesAsync turns each dining order item's stored modifier ids
 * into a compact product-and-quantity string. BeginItemAuditAsync gathers the restaurant place and
 * the responsible employees, then passes them to BuildAuditContext.
 */
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Common;
using Lanverex.Contracts;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Currencies;
using Lanverex.Domain.Restaurant;
using Lanverex.Domain.Sales;
using System.Globalization;
using System.Text.Json;

namespace Lanverex.Application.Restaurant;

public sealed partial class RestaurantService
{
    /// <summary>Get the Menu of the Restaurant with all categories and products.</summary>
    public async Task<MenuDto> GetMenuAsync(Actor actor, CancellationToken ct = default)
    {
        // Every menu query is limited to the actor's tenant and company and to active rows.
        // Products are read first, but a product appears in the menu only if it also has active
        // kitchen info.
        List<Product> products = await data.ListAsync(data.Query<Product>()
            .Where(o => o.TenantId == actor.TenantId
                        && o.CompanyId == actor.CompanyId
                        && o.IsActive),
            ct);

        List<Category> categories = await data.ListAsync(data.Query<Category>()
            .Where(o => o.TenantId == actor.TenantId
                        && o.CompanyId == actor.CompanyId
                        && o.IsActive),
            ct);

        // Keyed by ProductId, so two active kitchen rows for the same product make ToDictionary
        // throw.
        Dictionary<Guid, ProductKitchenInfo> kitchenInfos = (await data.ListAsync(data.Query<ProductKitchenInfo>()
            .Where(o => o.TenantId == actor.TenantId
                        && o.CompanyId == actor.CompanyId
                        && o.IsActive),
            ct)).ToDictionary(o => o.ProductId, o => o);

        // Only active links are read. A product with two active category links makes ToDictionary
        // throw, so each product belongs to at most one category.
        var productIdToCategoryId = (await data.ListAsync(data.Query<CategoryProduct>()
            .Where(o => o.TenantId == actor.TenantId
                        && o.CompanyId == actor.CompanyId
                        && o.IsActive),
            ct)).ToDictionary(o => o.ProductId, o => o.CategoryId);

        // Groups without a MenuId are excluded here because groups are attached to products only
        // by menu id.
        List<ModifierGroup> modifierGroups = await data.ListAsync(data.Query<ModifierGroup>()
            .Where(o => o.TenantId == actor.TenantId
                && o.CompanyId == actor.CompanyId
                && o.IsActive
                && o.MenuId != null),
            ct);
        // Maps product id to menu id. The loop below uses it to decide which modifier groups a
        // product gets.
        IReadOnlyDictionary<Guid, Guid> productMenuIds = await ProductMenuIdsFromRaceAsync(actor, ct);

        var rules = await LoadPriceRulesAsync(actor, ct);

        var profile = await reference.BusinessAsync(ct);
        // The conversion comes from the business profile's country, and one rate and target
        // currency apply to every price in this menu.
        PriceConversion conversion = await currencyConversion.GetCountryConversionAsync(profile.CountryCode, ct);

        var prods = new List<MenuProductDto>();
        foreach (Product product in products)
        {
            // Products without an active kitchen info row are left out of the menu entirely.
            if (!kitchenInfos.TryGetValue(product.Id, out ProductKitchenInfo? kitchenInfo))
                continue;

            // The category is null when the product has no active category link.
            Guid? categoryId = productIdToCategoryId.TryGetValue(product.Id, out Guid catId) ? catId : null;

            var groups = new List<ModifierGroupDto>();
            foreach (ModifierGroup group in modifierGroups)
            {
                // A product receives each loaded group whose MenuId equals the menu id looked up
                // for that product.
                if (group.MenuId != productMenuIds.GetValueOrDefault(product.Id))
                    continue;

                var options = new List<ModifierOptionDto>();
                // Options are queried once for every group that matches a product, so a group
                // shared by many products is read once per product.
                foreach (ModifierOption option in await data.ListAsync(data.Query<ModifierOption>()
                    .Where(o => o.TenantId == actor.TenantId
                        && o.CompanyId == actor.CompanyId
                        && o.ModifierGroupId == group.Id
                        && o.IsActive),
                    ct))
                {
                    // PriceDeltaAngelas keeps the unconverted delta, while PriceDelta is
                    // converted. For example, a delta of 2 at rate 1.5 gives 3, which is then
                    // rounded for the target currency.
                    options.Add(new ModifierOptionDto(
                        Id: option.Id,
                        Name: option.Name,
                        PriceDeltaAngelas: option.PriceDelta,
                        Currency: conversion.TargetCcy,
                        ExchangeRate: conversion.Rate,
                        PriceDelta: CurrencyConversionService.Round(option.PriceDelta * conversion.Rate, conversion.TargetCcy),
                        IsRemovable: option.IsRemovable,
                        ProductId: option.ProductId,
                        AutoRemoveWithProductId: option.AutoRemoveWithProductId));
                }

                groups.Add(new ModifierGroupDto(
                    Id: group.Id,
                    Name: group.Name,
                    Selection: group.Selection,
                    IsRequired: group.IsRequired,
                    MinSelections: group.MinSelections,
                    MaxSelections: group.MaxSelections,
                    DisplayOrder: group.DisplayOrder,
                    Options: options));
            }

            // The current time is read separately for each product. The time zone falls back to
            // "UTC" when the profile has none.
            DateTime now = DateTime.UtcNow;
            string effectiveTz = profile.TimeZone ?? "UTC";
            (decimal? ctx, string? ctxReason) ctxpr = ResolveContextualPrice(rules, now, effectiveTz, product.Id, categoryId);
            // Price stays in the source currency. PriceChargedTarget is the price times the rate,
            // rounded for the target currency, the same way as option deltas.
            prods.Add(new MenuProductDto(
                Id: product.Id,
                Name: product.Name,
                Price: product.Price,
                CategoryId: categoryId,
                KdsProductId: kitchenInfo.KdsProductId,
                KdsPrepTime: kitchenInfo.PrepTime,
                ModifierGroups: groups,
                Currency: conversion.TargetCcy,
                ExchangeRate: conversion.Rate,
                PriceChargedTarget: CurrencyConversionService.Round(product.Price * conversion.Rate, conversion.TargetCcy),
                ContextualPrice: ctxpr.ctx,
                ContextualPriceReason: ctxpr.ctxReason));
        }

        var cats = new List<MenuCategoryDto>();
        foreach (Category category in categories)
        {
            cats.Add(new MenuCategoryDto(
                Id: category.Id,
                Name: category.Name,
                DisplayOrder: category.IsActive ? 0 : 1));
        }

        MenuDto menu = new MenuDto(Products: prods, Categories: cats);
        return menu;
    }

    private async Task<Dictionary<Guid, string>> BuildModifierSummariesAsync(
        IReadOnlyList<DiningOrderItem> items,
        CancellationToken ct)
    {
        // Modifiers from all items are flattened into distinct option ids, so a single query
        // serves every item.
        IReadOnlyList<Guid> optionIds = items
            .SelectMany(item => ParseModifierIds(
                item.ModifierIds,
                CultureInfo.InvariantCulture))
            .Select(item => item.OptionId)
            .Distinct()
            .ToList();
        // With no modifiers, an empty map is returned without querying.
        if (optionIds.Count == 0)
            return new Dictionary<Guid, string>();

        // Only options linked to a product are loaded. Modifiers pointing at other options
        // therefore drop out of the summaries.
        List<ModifierOption> options = await data.ListAsync(data.Query<ModifierOption>()
                .Where(o => optionIds.Contains(o.Id) && o.ProductId != null),
            ct);
        IReadOnlyDictionary<Guid, ModifierOption> optionLookup = options.ToDictionary(o => o.Id, o => o);

        var result = new Dictionary<Guid, string>();
        foreach (DiningOrderItem item in items)
        {
            // Each known modifier becomes the product id in "N" format (32 hex digits, no
            // hyphens), a colon, and the invariant-culture quantity. For example, two modifiers
            // yield "<id1>:1;<id2>:2" once joined.
            List<string> parts = ParseModifierIds(
                    item.ModifierIds,
                    CultureInfo.InvariantCulture)
                .Select(modifier => optionLookup.TryGetValue(modifier.OptionId, out ModifierOption? option)
                    ? $"{option.ProductId!.Value:N}:{modifier.Qty.ToString(CultureInfo.InvariantCulture)}"
                    : null)
                .Where(value => value != null)
                .Cast<string>()
                .ToList();

            // Items with no matching modifier get no entry, so callers must handle a missing key.
            if (parts.Count > 0)
                result[item.Id] = string.Join(';', parts);
        }

        return result;
    }

    public async Task<AuditContext> BeginItemAuditAsync(
        Actor actor,
        IReadOnlyList<(DiningOrderItem Item, decimal DeltaAmount)> items,
        DiningOrder? order,
        decimal? value,
        string reason,
        CancellationToken ct = default)
    {
        Place place = await RequireRestaurantPlaceAsync(actor, ct);
        // Employee ids are collected from both the items and the optional order before the
        // employees are read.
        List<EmployeeResponsible> employees = await ReadAuditEmployeesAsync(
            actor,
            await ReadEmployeeIdsAsync(items, order, ct),
            ct);
        // The audit context combines the actor, the item deltas, the place, the employees, the
        // optional value and the reason.
        return BuildAuditContext(actor, items, place, employees, null, value, reason);
    }
}
