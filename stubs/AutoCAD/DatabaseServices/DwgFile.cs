// Stand-in for AutoCAD 2025's .NET API (Autodesk.AutoCAD.DatabaseServices): only the members this plug-in calls.
// The stand-in's own drawing file form. Real DWG is not written: a file is the marker line
// "AUTOCAD-STANDIN-DWG 1" and then one JSON object holding the database settings and every object
// that is not erased, each under its handle (uppercase hex), with references given as handles.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

internal static class DwgFile
{
    internal const string Marker = "AUTOCAD-STANDIN-DWG 1";

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    internal static void Write(Database database, string path, (int Width, int Height)? thumbnail)
    {
        var contents = Contents(database).ToList();
        var written = contents.ToHashSet();
        JsonNode Ref(DBObject target) => target is not null && written.Contains(target) ? target.Handle.ToString() : null;
        // Only the thumbnail's width and height are kept, so a drawing read back yields a blank
        // image of that size. A real DWG stores the preview image itself.
        var root = new JsonObject
        {
            ["insunits"] = database.Insunits.ToString(),
            ["handseed"] = new Handle(database.NextHandle).ToString(),
            ["blockTable"] = Ref(database.BlockTable),
            ["layerTable"] = Ref(database.LayerTable),
            ["linetypeTable"] = Ref(database.LinetypeTable),
            ["dimStyleTable"] = Ref(database.DimStyleTable),
            ["layoutDictionary"] = Ref(database.LayoutDictionary),
            ["dimstyle"] = Ref(database.Dimstyle.Target),
            ["thumbnail"] = thumbnail is { } size ? new JsonObject { ["width"] = size.Width, ["height"] = size.Height } : null,
            ["objects"] = new JsonArray(contents.Select(obj => (JsonNode)WriteObject(obj, Ref)).ToArray()),
        };
        File.WriteAllText(path, Marker + "\n" + root.ToJsonString(Indented) + "\n", new UTF8Encoding(false));
    }

    /// <summary>Reads a whole file into the database, which loses its former content; throws on any other form.</summary>
    internal static void Read(Database database, Stream stream)
    {
        // A file not in this form, or a damaged one, ends here in InvalidDataException or in an
        // IOException from the stream. AutoCAD's ReadDwgFile raises
        // Autodesk.AutoCAD.Runtime.Exception for a file it cannot read.
        try
        {
            using var reader = new StreamReader(stream, new UTF8Encoding(false), false, 4096, leaveOpen: true);
            if (reader.ReadLine() != Marker) throw new InvalidDataException("The file is not a drawing in the stand-in's form.");
            var root = JsonNode.Parse(reader.ReadToEnd())!.AsObject();
            Load(database, root);
        }
        catch (Exception exception) when (exception is not InvalidDataException and not IOException)
        {
            throw new InvalidDataException("The drawing file is damaged.", exception);
        }
    }

    /// <summary>The objects to save: the tables with their records and entities, and the layouts.</summary>
    private static IEnumerable<DBObject> Contents(Database database)
    {
        foreach (var table in new SymbolTable[] { database.BlockTable, database.LayerTable, database.LinetypeTable, database.DimStyleTable })
        {
            if (table is null) continue;
            yield return table;
            foreach (var record in table.Records)
            {
                yield return record;
                if (record is not BlockTableRecord block) continue;
                foreach (var entity in block.Entities)
                {
                    yield return entity;
                    if (entity is BlockReference reference)
                        foreach (var attribute in reference.AttributeCollection.Attributes) yield return attribute;
                }
            }
        }
        if (database.LayoutDictionary is not { } layouts) yield break;
        yield return layouts;
        foreach (var entry in layouts.Entries) yield return entry.Value;
    }

    private static JsonObject WriteObject(DBObject obj, Func<DBObject, JsonNode> reference)
    {
        JsonArray References(IEnumerable<DBObject> targets) => new(targets.Select(reference).ToArray());
        var json = new JsonObject { ["handle"] = obj.Handle.ToString(), ["type"] = obj.GetType().Name };
        if (obj is SymbolTableRecord record) json["name"] = record.Name;
        // Of an entity's common properties only the layer is saved, whereas a real DWG also keeps
        // each entity's colour, linetype, lineweight and the rest.
        if (obj is Entity entity) json["layer"] = entity.Layer;
        switch (obj)
        {
            case SymbolTable table:
                json["records"] = References(table.Records);
                break;
            case BlockTableRecord block:
                json["isFromExternalReference"] = block.IsFromExternalReference;
                json["isFromOverlayReference"] = block.IsFromOverlayReference;
                json["entities"] = References(block.Entities);
                break;
            case LayerTableRecord layer:
                json["isPlottable"] = layer.IsPlottable;
                json["color"] = layer.Color is { } color ? new JsonArray(color.Red, color.Green, color.Blue) : null;
                json["linetype"] = reference(layer.LinetypeObjectId.Target);
                break;
            case LinetypeTableRecord:
                break;
            case DimStyleTableRecord style:
                WriteValues(json, style);
                break;
            case DBDictionary dictionary:
                json["entries"] = new JsonObject(dictionary.Entries.Select(entry => KeyValuePair.Create(entry.Key, reference(entry.Value))));
                break;
            case Layout layout:
                json["layoutName"] = layout.LayoutName;
                json["modelType"] = layout.ModelType;
                json["block"] = reference(layout.Block);
                json["plotConfigurationName"] = layout.PlotConfigurationName;
                json["canonicalMediaName"] = layout.CanonicalMediaName;
                json["plotPaperUnits"] = layout.PlotPaperUnits.ToString();
                json["plotType"] = layout.PlotType.ToString();
                json["plotRotation"] = layout.PlotRotation.ToString();
                json["useStandardScale"] = layout.UseStandardScale;
                json["stdScaleType"] = layout.StdScaleType.ToString();
                json["plotCentered"] = layout.PlotCentered;
                break;
            case Line line:
                json["startPoint"] = Xyz(line.StartPoint);
                json["endPoint"] = Xyz(line.EndPoint);
                break;
            case Polyline polyline:
                json["closed"] = polyline.Closed;
                json["vertices"] = new JsonArray(Enumerable.Range(0, polyline.NumberOfVertices)
                    .Select(index => (JsonNode)new JsonArray(polyline.GetPoint2dAt(index).X, polyline.GetPoint2dAt(index).Y, polyline.GetBulgeAt(index)))
                    .ToArray());
                break;
            case Circle circle:
                json["center"] = Xyz(circle.Center);
                json["normal"] = Xyz(circle.Normal);
                json["radius"] = circle.Radius;
                break;
            case Arc arc:
                json["center"] = Xyz(arc.Center);
                json["radius"] = arc.Radius;
                json["startAngle"] = arc.StartAngle;
                json["endAngle"] = arc.EndAngle;
                break;
            case DBText text:
                if (text is AttributeReference attribute) json["tag"] = attribute.Tag;
                json["position"] = Xyz(text.Position);
                json["height"] = text.Height;
                json["rotation"] = text.Rotation;
                json["textString"] = text.TextString;
                json["widthFactor"] = text.WidthFactor;
                json["oblique"] = text.Oblique;
                break;
            case MText mtext:
                json["location"] = Xyz(mtext.Location);
                json["textHeight"] = mtext.TextHeight;
                json["contents"] = mtext.Contents;
                json["width"] = mtext.Width;
                json["rotation"] = mtext.Rotation;
                break;
            case BlockReference insert:
                json["position"] = Xyz(insert.Position);
                json["scaleFactors"] = new JsonArray(insert.ScaleFactors.X, insert.ScaleFactors.Y, insert.ScaleFactors.Z);
                json["rotation"] = insert.Rotation;
                json["block"] = reference(insert.BlockTableRecord.Target);
                json["attributes"] = References(insert.AttributeCollection.Attributes);
                break;
            case Viewport viewport:
                json["centerPoint"] = Xyz(viewport.CenterPoint);
                json["width"] = viewport.Width;
                json["height"] = viewport.Height;
                json["viewDirection"] = Xyz(viewport.ViewDirection);
                json["viewTarget"] = Xyz(viewport.ViewTarget);
                json["twistAngle"] = viewport.TwistAngle;
                json["perspectiveOn"] = viewport.PerspectiveOn;
                json["gridOn"] = viewport.GridOn;
                json["viewCenter"] = new JsonArray(viewport.ViewCenter.X, viewport.ViewCenter.Y);
                json["viewHeight"] = viewport.ViewHeight;
                json["customScale"] = viewport.CustomScale;
                json["locked"] = viewport.Locked;
                json["on"] = viewport.On;
                break;
            case Dimension dimension:
                json["dimensionText"] = dimension.DimensionText;
                json["textPosition"] = Xyz(dimension.TextPosition);
                json["dimensionStyle"] = reference(dimension.DimensionStyle.Target);
                WriteValues(json, dimension);
                switch (dimension)
                {
                    case RotatedDimension rotated:
                        json["rotation"] = rotated.Rotation;
                        json["xLine1Point"] = Xyz(rotated.XLine1Point);
                        json["xLine2Point"] = Xyz(rotated.XLine2Point);
                        json["dimLinePoint"] = Xyz(rotated.DimLinePoint);
                        break;
                    case DiametricDimension diametric:
                        json["chordPoint"] = Xyz(diametric.ChordPoint);
                        json["farChordPoint"] = Xyz(diametric.FarChordPoint);
                        break;
                    case RadialDimension radial:
                        json["center"] = Xyz(radial.Center);
                        json["chordPoint"] = Xyz(radial.ChordPoint);
                        break;
                }
                break;
            default:
                // Any type not listed above throws when saved here, whereas AutoCAD saves every
                // object a database holds.
                throw new NotSupportedException("The stand-in cannot save a " + obj.GetType().Name + ".");
        }
        return json;
    }

    private static void Load(Database database, JsonObject root)
    {
        var objects = new Dictionary<long, (DBObject Object, JsonObject Json)>();
        foreach (var node in root["objects"]!.AsArray())
        {
            var json = node!.AsObject();
            var handle = ParseHandle(json["handle"]);
            if (handle <= 0 || !objects.TryAdd(handle, (Create(json), json)))
                throw new InvalidDataException("The drawing file repeats or lacks a handle.");
        }

        T Find<T>(JsonNode node) where T : DBObject
        {
            if (node is null) return null;
            return objects.TryGetValue(ParseHandle(node), out var found) && found.Object is T target
                ? target
                : throw new InvalidDataException("The drawing file refers to a missing or wrong object " + node + ".");
        }
        T Require<T>(JsonNode node) where T : DBObject => Find<T>(node) ?? throw new InvalidDataException("The drawing file lists a null object.");
        ObjectId IdOf(JsonNode node) => Find<DBObject>(node)?.ObjectId ?? ObjectId.Null;

        database.NextHandle = 1;
        foreach (var (handle, (obj, _)) in objects) database.Restore(obj, handle);
        foreach (var (obj, json) in objects.Values)
        {
            switch (obj)
            {
                case SymbolTable table:
                    foreach (var record in json["records"]!.AsArray()) table.Restore(Require<SymbolTableRecord>(record));
                    break;
                case BlockTableRecord block:
                    foreach (var entity in json["entities"]!.AsArray()) block.Restore(Require<Entity>(entity));
                    break;
                case LayerTableRecord layer:
                    layer.LinetypeObjectId = IdOf(json["linetype"]);
                    break;
                case DBDictionary dictionary:
                    foreach (var (key, value) in json["entries"]!.AsObject()) dictionary.SetAt(key, Require<DBObject>(value));
                    break;
                case Layout layout:
                    layout.Block = Find<BlockTableRecord>(json["block"]);
                    break;
                case BlockReference insert:
                    insert.BlockTableRecord = IdOf(json["block"]);
                    foreach (var attribute in json["attributes"]!.AsArray()) insert.AttributeCollection.Restore(Require<AttributeReference>(attribute));
                    break;
                case Dimension dimension:
                    dimension.RestoreStyle(IdOf(json["dimensionStyle"]));
                    break;
            }
        }

        database.BlockTable = Find<BlockTable>(root["blockTable"]);
        database.LayerTable = Find<LayerTable>(root["layerTable"]);
        database.LinetypeTable = Find<LinetypeTable>(root["linetypeTable"]);
        database.DimStyleTable = Find<DimStyleTable>(root["dimStyleTable"]);
        database.LayoutDictionary = Find<DBDictionary>(root["layoutDictionary"]);
        database.Dimstyle = IdOf(root["dimstyle"]);
        database.Insunits = Enum.Parse<UnitsValue>((string)root["insunits"]!);
        database.NextHandle = Math.Max(database.NextHandle, ParseHandle(root["handseed"]));
        database.ThumbnailSize = root["thumbnail"] is JsonObject thumbnail && (int)thumbnail["width"]! > 0 && (int)thumbnail["height"]! > 0
            ? ((int)thumbnail["width"]!, (int)thumbnail["height"]!)
            : null;
    }

    /// <summary>Makes an object with its own values; references to other objects are set by Load.</summary>
    private static DBObject Create(JsonObject json)
    {
        string Name() => (string)json["name"]!;
        DBObject obj = (string)json["type"] switch
        {
            "BlockTable" => new BlockTable(),
            "LayerTable" => new LayerTable(),
            "LinetypeTable" => new LinetypeTable(),
            "DimStyleTable" => new DimStyleTable(),
            "BlockTableRecord" => new BlockTableRecord
            {
                Name = Name(),
                IsFromExternalReference = (bool)json["isFromExternalReference"]!,
                IsFromOverlayReference = (bool)json["isFromOverlayReference"]!,
            },
            "LayerTableRecord" => new LayerTableRecord
            {
                Name = Name(),
                IsPlottable = (bool)json["isPlottable"]!,
                Color = json["color"] is JsonArray rgb ? Color.FromRgb((byte)rgb[0]!, (byte)rgb[1]!, (byte)rgb[2]!) : null,
            },
            "LinetypeTableRecord" => new LinetypeTableRecord { Name = Name() },
            "DimStyleTableRecord" => ReadValues(json, new DimStyleTableRecord { Name = Name() }),
            "DBDictionary" => new DBDictionary(),
            "Layout" => ReadLayout(json),
            "Line" => new Line(Point(json["startPoint"]), Point(json["endPoint"])),
            "Polyline" => ReadPolyline(json),
            "Circle" => new Circle(Point(json["center"]), Vector(json["normal"]), (double)json["radius"]!),
            "Arc" => new Arc(Point(json["center"]), (double)json["radius"]!, (double)json["startAngle"]!, (double)json["endAngle"]!),
            "DBText" => ReadText(json, new DBText()),
            "AttributeReference" => ReadText(json, new AttributeReference { Tag = (string)json["tag"]! }),
            "MText" => new MText
            {
                Location = Point(json["location"]),
                TextHeight = (double)json["textHeight"]!,
                Contents = (string)json["contents"]!,
                Width = (double)json["width"]!,
                Rotation = (double)json["rotation"]!,
            },
            "BlockReference" => new BlockReference(Point(json["position"]), ObjectId.Null)
            {
                ScaleFactors = new Scale3d((double)json["scaleFactors"]![0]!, (double)json["scaleFactors"]![1]!, (double)json["scaleFactors"]![2]!),
                Rotation = (double)json["rotation"]!,
            },
            "Viewport" => new Viewport
            {
                CenterPoint = Point(json["centerPoint"]),
                Width = (double)json["width"]!,
                Height = (double)json["height"]!,
                ViewDirection = Vector(json["viewDirection"]),
                ViewTarget = Point(json["viewTarget"]),
                TwistAngle = (double)json["twistAngle"]!,
                PerspectiveOn = (bool)json["perspectiveOn"]!,
                GridOn = (bool)json["gridOn"]!,
                ViewCenter = new Point2d((double)json["viewCenter"]![0]!, (double)json["viewCenter"]![1]!),
                ViewHeight = (double)json["viewHeight"]!,
                CustomScale = (double)json["customScale"]!,
                Locked = (bool)json["locked"]!,
                On = (bool)json["on"]!,
            },
            "RotatedDimension" => ReadDimension(json, new RotatedDimension(
                (double)json["rotation"]!, Point(json["xLine1Point"]), Point(json["xLine2Point"]), Point(json["dimLinePoint"]), "", ObjectId.Null)),
            "DiametricDimension" => ReadDimension(json, new DiametricDimension(
                Point(json["chordPoint"]), Point(json["farChordPoint"]), 0, "", ObjectId.Null)),
            "RadialDimension" => ReadDimension(json, new RadialDimension(
                Point(json["center"]), Point(json["chordPoint"]), 0, "", ObjectId.Null)),
            var type => throw new InvalidDataException("The drawing file holds an unknown object type " + type + "."),
        };
        if (obj is Entity entity) entity.Layer = (string)json["layer"]!;
        return obj;
    }

    private static Layout ReadLayout(JsonObject json) => new((string)json["layoutName"]!, null, (bool)json["modelType"]!)
    {
        PlotConfigurationName = (string)json["plotConfigurationName"]!,
        CanonicalMediaName = (string)json["canonicalMediaName"]!,
        PlotPaperUnits = Enum.Parse<PlotPaperUnit>((string)json["plotPaperUnits"]!),
        PlotType = Enum.Parse<PlotType>((string)json["plotType"]!),
        PlotRotation = Enum.Parse<PlotRotation>((string)json["plotRotation"]!),
        UseStandardScale = (bool)json["useStandardScale"]!,
        StdScaleType = Enum.Parse<StdScaleType>((string)json["stdScaleType"]!),
        PlotCentered = (bool)json["plotCentered"]!,
    };

    private static Polyline ReadPolyline(JsonObject json)
    {
        var polyline = new Polyline { Closed = (bool)json["closed"]! };
        foreach (var vertex in json["vertices"]!.AsArray())
            polyline.AddVertexAt(polyline.NumberOfVertices, new Point2d((double)vertex![0]!, (double)vertex[1]!), (double)vertex[2]!, 0, 0);
        return polyline;
    }

    private static DBText ReadText(JsonObject json, DBText text)
    {
        text.Position = Point(json["position"]);
        text.Height = (double)json["height"]!;
        text.Rotation = (double)json["rotation"]!;
        text.TextString = (string)json["textString"]!;
        text.WidthFactor = (double)json["widthFactor"]!;
        text.Oblique = (double)json["oblique"]!;
        return text;
    }

    private static Dimension ReadDimension(JsonObject json, Dimension dimension)
    {
        dimension.DimensionText = (string)json["dimensionText"]!;
        dimension.TextPosition = Point(json["textPosition"]);
        ReadValues(json, dimension);
        return dimension;
    }

    private static void WriteValues(JsonObject json, IDimensionValues values)
    {
        json["dimscale"] = values.Dimscale;
        json["dimtxt"] = values.Dimtxt;
        json["dimlfac"] = values.Dimlfac;
        json["dimdec"] = values.Dimdec;
        json["dimtol"] = values.Dimtol;
        json["dimtp"] = values.Dimtp;
        json["dimtm"] = values.Dimtm;
        json["dimlim"] = values.Dimlim;
        json["dimtdec"] = values.Dimtdec;
    }

    private static T ReadValues<T>(JsonObject json, T values) where T : IDimensionValues
    {
        values.Dimscale = (double)json["dimscale"]!;
        values.Dimtxt = (double)json["dimtxt"]!;
        values.Dimlfac = (double)json["dimlfac"]!;
        values.Dimdec = (int)json["dimdec"]!;
        values.Dimtol = (bool)json["dimtol"]!;
        values.Dimtp = (double)json["dimtp"]!;
        values.Dimtm = (double)json["dimtm"]!;
        values.Dimlim = (bool)json["dimlim"]!;
        values.Dimtdec = (int)json["dimtdec"]!;
        return values;
    }

    private static JsonArray Xyz(Point3d point) => new(point.X, point.Y, point.Z);

    private static JsonArray Xyz(Vector3d vector) => new(vector.X, vector.Y, vector.Z);

    private static Point3d Point(JsonNode node) => new((double)node![0]!, (double)node[1]!, (double)node[2]!);

    private static Vector3d Vector(JsonNode node) => new((double)node![0]!, (double)node[1]!, (double)node[2]!);

    private static long ParseHandle(JsonNode node) =>
        long.Parse((string)node!, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
}
