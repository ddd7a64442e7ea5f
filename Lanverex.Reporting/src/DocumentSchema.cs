using System;
using System.Collections.Generic;
using System.Linq;
using Lanverex.Contracts;

namespace Lanverex.Reporting;

/// <summary>
/// Definición lógica de un formato <b>sin</b> ningún layout atado: campos escalares y listas.
/// El catálogo se obtiene con <see cref="Fields"/> y <see cref="Lists"/>; los valores de un
/// documento, con <see cref="Build"/>.
/// </summary>
public sealed class DocumentSchema<T>
{
    /// <summary>
    /// Each entry keeps a catalog field together with its getter. Build and BuildRows read this
    /// list in order, so value columns always line up with Fields.
    /// </summary>
    private readonly List<(ReportFieldDto Field, Func<T, object?> Get)> _fields = new();
    private readonly List<IListPart> _lists = new();

    /// <summary>Catálogo de campos escalares, en orden de declaración.</summary>
    public IReadOnlyList<ReportFieldDto> Fields => _fields.Select(f => f.Field).ToList();

    /// <summary>Catálogo de grupos repetidos (totales, detalle…), en orden de declaración.</summary>
    public IReadOnlyList<ReportListDto> Lists => _lists.Select(l => l.Info).ToList();

    /// <summary>
    /// Campo escalar. Falla si ya hay un campo con el mismo nombre (sin distinguir mayúsculas).
    /// </summary>
    public DocumentSchema<T> Field(string name, string label, ReportFieldType type, Func<T, object?> get)
    {
        // The check ignores case, so "Total" and "total" clash. The first declaration stays and
        // the second throws.
        if (_fields.Any(f => string.Equals(f.Field.Name, name, System.StringComparison.OrdinalIgnoreCase)))
            throw new System.InvalidOperationException($"El campo {name} está repetido.");
        _fields.Add((new ReportFieldDto(name, label, type), get));
        return this;
    }

    /// <summary>
    /// The typed helpers only wrap the getter as object?, so a null result stays null in the row.
    /// </summary>
    public DocumentSchema<T> Text(string name, string label, Func<T, string?> get) =>
        Field(name, label, ReportFieldType.Text, x => get(x));

    public DocumentSchema<T> Money(string name, string label, Func<T, decimal?> get) =>
        Field(name, label, ReportFieldType.Money, x => get(x));

    public DocumentSchema<T> Number(string name, string label, Func<T, decimal?> get) =>
        Field(name, label, ReportFieldType.Number, x => get(x));

    public DocumentSchema<T> Date(string name, string label, Func<T, DateTime?> get) =>
        Field(name, label, ReportFieldType.Date, x => get(x));

    public DocumentSchema<T> DateTime(string name, string label, Func<T, System.DateTime?> get) =>
        Field(name, label, ReportFieldType.DateTime, x => get(x));

    public DocumentSchema<T> Bool(string name, string label, Func<T, bool> get) =>
        Field(name, label, ReportFieldType.Boolean, x => get(x));

    /// <summary>
    /// Campo de imagen en <c>byte[]</c>. Se declara igual que cualquier escalar.
    /// </summary>
    public DocumentSchema<T> Image(string name, string label, Func<T, byte[]?> get) =>
        Field(name, label, ReportFieldType.Image, x => get(x));

    /// <summary>
    /// Lista repetida (fila por artículo, por método de pago…). <c>define</c> describe los
    /// campos de un elemento con un <see cref="DocumentSchema{TItem}"/>; <c>items</c> da, para
    /// un valor principal, la lista de elementos reales.
    /// </summary>
    public DocumentSchema<T> List<TItem>(
        string key, string name,
        Func<T, IEnumerable<TItem>?> items,
        Action<DocumentSchema<TItem>> define)
    {
        // The item schema is filled once, here. Its Fields copy is taken right away and becomes
        // the list's catalog.
        var item = new DocumentSchema<TItem>();
        define(item);
        _lists.Add(new ListPart<TItem>(new ReportListDto(key, name, item.Fields), items, item));
        return this;
    }

    /// <summary>
    /// Valores reales de un documento: una fila con los campos sueltos, ordenados como
    /// <see cref="Fields"/>, y cada lista bajo su clave.
    /// </summary>
    public ReportDataSet Build(T value)
    {
        // A single document gives exactly one scalar row.
        var scalars = _fields.Select(f => f.Get(value)).ToArray();
        var data = new ReportDataSet(Fields, [scalars]);
        // Lists are attached in declaration order under their keys. Keys are not checked for
        // duplicates here.
        foreach (var part in _lists) data.With(part.Info.Key, part.Build(value));
        return data;
    }

    /// <summary>Unos valores de muestra, una fila por cada número de 1 a <paramref name="rows"/>.</summary>
    public ReportDataSet Sample(int rows = 1)
    {
        // The time is read once, so every sample row shows the same date and time.
        var now = System.DateTime.Now;
        var data = new ReportDataSet(
            Fields,
            System.Linq.Enumerable.Range(1, rows)
                .Select(i => _fields.Select(f => SampleValue(f.Field, i, now)).ToArray())
                .ToList());
        foreach (var part in _lists) data.With(part.Info.Key, part.Sample());
        return data;
    }

    /// <summary>
    /// For example, in row 2 a Money field gives 25000 and a Text field labelled "Total" gives
    /// "Total 2". Row 1 shows only the label.
    /// </summary>
    private static object? SampleValue(ReportFieldDto f, int i, System.DateTime now) =>
        f.Type switch
        {
            ReportFieldType.Money => 12500m * i,
            ReportFieldType.Number => (decimal)i,
            ReportFieldType.Date => now.Date,
            ReportFieldType.DateTime => now,
            ReportFieldType.Boolean => true,
            ReportFieldType.Image => null,
            _ => i > 1 ? $"{f.Label} {i}" : f.Label
        };

    /// <summary>Parte de tipo cerrado de una lista, sin exponer el <c>TItem</c> al exterior.</summary>
    private interface IListPart
    {
        ReportListDto Info { get; }
        ReportDataSet Build(T value);
        ReportDataSet Sample();
    }

    private sealed class ListPart<TItem> : IListPart
    {
        private readonly Func<T, IEnumerable<TItem>?> _items;
        private readonly DocumentSchema<TItem> _schema;

        public ListPart(ReportListDto info, Func<T, IEnumerable<TItem>?> items, DocumentSchema<TItem> schema)
        {
            Info = info;
            _items = items;
            _schema = schema;
        }

        public ReportListDto Info { get; }

        /// <summary>
        /// A null item sequence becomes an empty one, so the list gets zero rows and no exception.
        /// </summary>
        public ReportDataSet Build(T value) => _schema.BuildRows(_items(value) ?? System.Array.Empty<TItem>());

        /// <summary>
        /// Lists always get three sample rows, whatever row count the parent sample used.
        /// </summary>
        public ReportDataSet Sample() => _schema.Sample(3);
    }

    /// <summary>Los valores de N elementos, como filas (N filas, columnas en orden de <c>Fields</c>).</summary>
    public ReportDataSet BuildRows(IEnumerable<T> values) =>
        new(Fields, values.Select(v => _fields.Select(f => f.Get(v)).ToArray()).ToList());
}
