/*
 * The compiled form of a map that TmapWriter writes out: plain values in the types the map body
 * stores (bytes for counts and indices, MapColor for colours), filled by CmapCompiler from a
 * validated CmapDocument. Each layer keeps its chips and pictures, label points, gradations,
 * sub-maps and joints in separate lists, each in document order.
 */
using System.Collections.Generic;

namespace CradleLoader.Map.Internal
{
    /// <summary>A map ready to be written as a map body.</summary>
    internal sealed class MapDraft
    {
        /// <summary>
        /// Only the key and the size are fixed at construction; every other value is set or
        /// appended afterwards by the compiler.
        /// </summary>
        internal MapDraft(string key, int width, int height)
        {
            Key = key;
            Width = width;
            Height = height;
        }

        internal string Key { get; }
        internal int Width { get; }
        internal int Height { get; }
        internal MapColor Background { get; set; }
        /// <summary>
        /// Defaults to an empty string rather than null, so a draft that is never given a comment
        /// still has a value to write.
        /// </summary>
        internal string Comment { get; set; } = "";
        internal byte CspExpectedCount { get; set; }
        internal List<string> CspKeys { get; } = new List<string>();
        internal List<string> EditorAdditional { get; } = new List<string>();
        internal List<MapMeshRectDraft> MeshRects { get; } = new List<MapMeshRectDraft>();
        /// <summary>
        /// Layers keep the order in which AddLayer was called, and that order is the order they are
        /// written.
        /// </summary>
        internal List<MapLayerDraft> Layers { get; } = new List<MapLayerDraft>();

        internal void AddMeshRect(byte index, int x, int y, int width, int height)
        {
            // Mesh rectangles are appended in call order; nothing here checks the index or the
            // bounds.
            MeshRects.Add(new MapMeshRectDraft(index, x, y, width, height));
        }

        /// <summary>
        /// Returns the new layer so the caller can fill its lists after it has already been placed
        /// in order.
        /// </summary>
        internal MapLayerDraft AddLayer(string name, bool isKeyLayer)
        {
            var layer = new MapLayerDraft(name, isKeyLayer);
            Layers.Add(layer);
            return layer;
        }
    }

    internal sealed class MapMeshRectDraft
    {
        internal MapMeshRectDraft(byte index, int x, int y, int width, int height)
        {
            Index = index; X = x; Y = y; Width = width; Height = height;
        }

        internal byte Index { get; }
        internal int X { get; }
        internal int Y { get; }
        internal int Width { get; }
        internal int Height { get; }
    }

    internal sealed class MapLayerDraft
    {
        internal MapLayerDraft(string name, bool isKeyLayer)
        {
            Name = name;
            IsKeyLayer = isKeyLayer;
        }

        internal string Name { get; }
        internal bool IsKeyLayer { get; }
        internal MapColor Color { get; set; }
        internal string Comment { get; set; } = "";
        /// <summary>Chips and pictures together, in document order.</summary>
        internal List<MapChipDraft> Chips { get; } = new List<MapChipDraft>();
        internal List<MapLabelPointDraft> LabelPoints { get; } = new List<MapLabelPointDraft>();
        internal List<MapGradationDraft> Gradations { get; } = new List<MapGradationDraft>();
        internal List<MapSubMapDraft> SubMaps { get; } = new List<MapSubMapDraft>();
        internal List<MapJointDraft> Joints { get; } = new List<MapJointDraft>();

        /// <summary>
        /// AddChip and AddPicture share one list and one constructor and differ only in the picture
        /// flag, so chips and pictures keep their relative order.
        /// </summary>
        internal void AddChip(string image, float x, float y, int rotation, bool flip, float opacity, int patternId, int id)
        {
            Chips.Add(new MapChipDraft(false, image, x, y, rotation, flip, opacity, patternId, id));
        }

        internal void AddPicture(string image, float x, float y, int rotation, bool flip, float opacity, int patternId, int id)
        {
            Chips.Add(new MapChipDraft(true, image, x, y, rotation, flip, opacity, patternId, id));
        }

        internal void AddLabelPoint(string key, float x, float y, float width, float height, float focusX, float focusY, string command, string comment)
        {
            // A null command or comment is stored as an empty string, so the writer never sees
            // null in these two fields.
            LabelPoints.Add(new MapLabelPointDraft
            {
                Key = key, X = x, Y = y, Width = width, Height = height, FocusX = focusX, FocusY = focusY,
                Command = command ?? "", Comment = comment ?? ""
            });
        }

        /// <summary>
        /// Gradations, sub-maps and joints are passed in already built, because each has many
        /// settable values beyond its constructor arguments.
        /// </summary>
        internal void AddGradation(MapGradationDraft gradation) => Gradations.Add(gradation);

        internal void AddSubMap(MapSubMapDraft subMap) => SubMaps.Add(subMap);

        internal void AddJoint(MapJointDraft joint) => Joints.Add(joint);
    }

    /// <summary>A chip, or a picture when <see cref="IsPicture"/>.</summary>
    internal sealed class MapChipDraft
    {
        internal MapChipDraft(bool isPicture, string image, float x, float y, int rotation, bool flip, float opacity, int patternId, int id)
        {
            IsPicture = isPicture; Image = image; X = x; Y = y; Rotation = rotation; Flip = flip;
            Opacity = opacity; PatternId = patternId; Id = id;
        }

        internal bool IsPicture { get; }
        internal string Image { get; }
        internal float X { get; }
        internal float Y { get; }
        internal int Rotation { get; }
        internal bool Flip { get; }
        internal float Opacity { get; }
        internal int PatternId { get; }
        internal int Id { get; }
    }

    /// <summary>
    /// Plain fields filled through an object initializer in AddLabelPoint, unlike the other drafts,
    /// which expose read-only properties.
    /// </summary>
    internal sealed class MapLabelPointDraft
    {
        internal string Key;
        internal float X, Y, Width, Height, FocusX, FocusY;
        internal string Command;
        internal string Comment;
    }

    internal sealed class MapGradationDraft
    {
        internal MapGradationDraft(string key, float x, float y, float width, float height)
        {
            Key = key; X = x; Y = y; Width = width; Height = height;
        }

        internal string Key { get; }
        internal float X { get; }
        internal float Y { get; }
        internal float Width { get; }
        internal float Height { get; }
        internal MapGradationOrder Order { get; set; }
        internal MapGradationDirection Direction { get; set; }
        internal MapColor StartColor { get; set; }
        internal MapColor EndColor { get; set; }
        /// <summary>
        /// Stored as bytes, so the slicer counts range from 0 to 255.
        /// </summary>
        internal byte SlicerColumns { get; set; }
        internal byte SlicerRows { get; set; }
        /// <summary>
        /// InternalX, InternalY and Levels are filled by the caller; this class does not check that
        /// their lengths agree with each other or with the slicer counts.
        /// </summary>
        internal List<float> InternalX { get; } = new List<float>();
        internal List<float> InternalY { get; } = new List<float>();
        internal List<float> Levels { get; } = new List<float>();
    }

    internal sealed class MapSubMapDraft
    {
        /// <summary>
        /// Only the target map is required. Every float left unset stays 0, including both scales,
        /// and each repeat count left unset stays 0.
        /// </summary>
        internal MapSubMapDraft(string targetMap)
        {
            TargetMap = targetMap;
        }

        internal string TargetMap { get; }
        internal float X { get; set; }
        internal float Y { get; set; }
        internal float BaseX { get; set; }
        internal float BaseY { get; set; }
        internal float ScaleX { get; set; }
        internal float ScaleY { get; set; }
        internal float ScrollX { get; set; }
        internal float ScrollY { get; set; }
        internal MapSubMapOrder Order { get; set; }
        internal byte RepeatX { get; set; }
        internal byte RepeatY { get; set; }
        internal float IntervalX { get; set; }
        internal float IntervalY { get; set; }
        internal float CameraLength { get; set; }
    }

    internal sealed class MapJointDraft
    {
        internal MapJointDraft(float x, float y)
        {
            X = x;
            Y = y;
        }

        internal float X { get; }
        internal float Y { get; }
        internal MapColor Color { get; set; }
        internal byte Thickness { get; set; }
        internal List<MapJointPointDraft> Points { get; } = new List<MapJointPointDraft>();

        /// <summary>
        /// Points are kept in the order they are added.
        /// </summary>
        internal void AddPoint(float x, float y, int chipId) => Points.Add(new MapJointPointDraft(x, y, chipId));
    }

    /// <summary>
    /// A readonly struct, so each point is stored by value in the joint's list and cannot be
    /// changed after it is added.
    /// </summary>
    internal readonly struct MapJointPointDraft
    {
        internal MapJointPointDraft(float x, float y, int chipId)
        {
            X = x; Y = y; ChipId = chipId;
        }

        internal float X { get; }
        internal float Y { get; }
        internal int ChipId { get; }
    }

    /// <summary>An RGBA colour as the map body stores it.</summary>
    internal readonly struct MapColor
    {
        /// <summary>
        /// Any colour property that is never set keeps default(MapColor), with all four channels at
        /// 0.
        /// </summary>
        internal MapColor(byte r, byte g, byte b, byte a)
        {
            R = r; G = g; B = b; A = a;
        }

        internal byte R { get; }
        internal byte G { get; }
        internal byte B { get; }
        internal byte A { get; }
    }

    /// <summary>Whether a gradation is drawn behind or in front of the chips; the .cmap number as is.</summary>
    internal enum MapGradationOrder : byte
    {
        /// <summary>
        /// The explicit values matter because the enum's number is stored as is; reordering the
        /// members would change what gets written.
        /// </summary>
        Back = 0,
        Front = 1,
    }

    /// <summary>The axis a gradation runs along; the .cmap number as is.</summary>
    internal enum MapGradationDirection : byte
    {
        Horizontal = 0,
        Vertical = 1,
    }

    /// <summary>Whether a sub-map is drawn behind or in front of the map; the .cmap number as is.</summary>
    internal enum MapSubMapOrder : byte
    {
        Back = 0,
        Front = 1,
    }
}
