/*
 * Holds specification data for installed aircraft and for folders, and turns it into display text.
 * InstalledAircraft builds a model label, a make-and-model string and a pipe-separated list line
 * from its fields. FolderSpecs merges two spec sets field by field, with Empty as a blank starting
 * point. Variation is a plain record of a title and two UI strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SimpleFlightTraffic.Core;

// One installed aircraft entry, with the specification fields filled in
// where they are known.
public sealed record InstalledAircraft(string Title, string Package, string Category, string CfgPath)
{
    public double? CruiseKt { get; init; }
    public bool IsHelicopter { get; init; }
    public string Livery { get; init; } = "";
    public string Manufacturer { get; init; } = "";
    public string Model { get; init; } = "";
    public string IcaoType { get; init; } = "";
    public string Engine { get; init; } = "";

    public string CruiseText => CruiseKt is double kt ? $"{Math.Round(kt)} kt" : "";

    // The model, with the type code appended unless the model already
    // names it.
    public string ModelText
    {
        get
        {
            // Returns Model unchanged when there is no type code or the model already contains it,
            // ignoring case, e.g. model "A320neo" with type "A320".
            if (IcaoType.Length <= 0 || Model.Contains(IcaoType, StringComparison.OrdinalIgnoreCase))
            {
                return Model;
            }
            if (Model.Length <= 0)
            {
                return IcaoType;
            }
            // E.g. model "Caravan" with type "C208" gives "Caravan (C208)".
            return Model + " (" + IcaoType + ")";
        }
    }

    public string MakeModel => string.Join(" ", new[] { Manufacturer, ModelText }.Where(x => x.Length > 0));

    // Title|cruise|manufacturer|model|engine[|livery][|H]
    public string ToListLine()
    {
        var parts = new List<string>
        {
            Clean(Title),
            CruiseKt is double kt ? Math.Round(kt).ToString(CultureInfo.InvariantCulture) : "",
            Clean(Manufacturer),
            Clean(ModelText),
            Clean(Engine),
        };
        // An empty livery field is still added for helicopters so that "H" always lands in the
        // seventh field.
        if (Livery.Length > 0 || IsHelicopter)
        {
            parts.Add(Clean(Livery));
        }
        if (IsHelicopter)
        {
            parts.Add("H");
        }
        return string.Join("|", parts);
    }

    /// <summary>
    /// Pipes become slashes so a value cannot split the line into extra fields.
    /// </summary>
    private static string Clean(string s) => s.Replace("|", "/").Trim();
}

// The specification fields a folder can carry.
public sealed record FolderSpecs(double? CruiseKt, string Manufacturer, string Model, string IcaoType, string Engine, string BaseContainer, bool IsHelicopter = false)
{
    public bool HasAny =>
        CruiseKt.HasValue || Manufacturer.Length > 0 || Model.Length > 0 ||
        IcaoType.Length > 0 || Engine.Length > 0 || IsHelicopter;

    // This record's fields, with empty ones filled in from b.
    public FolderSpecs Over(FolderSpecs b) =>
        new(CruiseKt ?? b.CruiseKt, Or(Manufacturer, b.Manufacturer), Or(Model, b.Model),
            Or(IcaoType, b.IcaoType), Or(Engine, b.Engine), BaseContainer, IsHelicopter || b.IsHelicopter);

    /// <summary>
    /// Over uses this for each text field, keeps this record's BaseContainer and sets the
    /// helicopter flag if either side has it.
    /// </summary>
    private static string Or(string a, string b) => a.Length > 0 ? a : b;

    public static readonly FolderSpecs Empty = new(null, "", "", "", "", "", false);
}

public sealed record Variation(string Title, string UiManufacturer, string UiType);
