using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.FSharp.Core;

public static partial class GiftCatalog
{
    /// <summary>
    /// The gift list that ships with the program (gifts.json beside it), read the way decode
    /// reads a saved list; empty when that file is missing or unreadable.
    /// </summary>
    public static Catalog initial()
    {
        string shipped = Path.Combine(AppContext.BaseDirectory, "gifts.json");
        FSharpResult<Catalog, string> read = File.Exists(shipped) ? decode(File.ReadAllText(shipped)) : FSharpResult<Catalog, string>.NewError("");
        return read.IsOk ? read.ResultValue : empty;
    }

    /// <summary>Writes the catalog to path in the form decode reads back.</summary>
    public static void save(Catalog catalog)
    {
        JsonArray gifts = new JsonArray();
        foreach (Live.GiftInfo g in catalog.gifts.Values)
            gifts.Add(new JsonObject { ["id"] = g.Id, ["name"] = g.Name, ["coins"] = g.Coins, ["image"] = g.Image, ["type"] = g.Type });
        JsonObject file = new JsonObject
        {
            ["updated"] = catalog.updated?.Value.ToString("o", System.Globalization.CultureInfo.InvariantCulture),
            ["source"] = catalog.source,
            ["gifts"] = gifts,
        };
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, file.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }
}
