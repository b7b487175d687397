/*
 * Plain data types for one snapshot: SnapshotData holds document-level values, a DeltaRecord, and
 * lists of LayerRecord and ObjectRecord. They only hold values and contain no logic, so nothing
 * here checks that counts, ids or references agree with each other.
 */
using System;
using System.Collections.Generic;

namespace Elephant
{
    /// <summary>
    /// Represents the entire data structure of an Elephant snapshot.
    /// </summary>
    public class SnapshotData
    {
        public string ElephantVersion { get; set; }
        public int SchemaVersion { get; set; }
        public string RhinoDocPath { get; set; }
        public string RhinoDocFullPath { get; set; }
        public string Units { get; set; }
        /// <summary>
        /// Nullable, so an absent tolerance stays null instead of reading as zero.
        /// </summary>
        public double? ToleranceAbs { get; set; }
        public double? ToleranceAngleRad { get; set; }
        public string RhinoVersion { get; set; }
        public string DocSha256 { get; set; }
        public long? DocSizeBytes { get; set; }
        /// <summary>
        /// No initializer, so this dictionary, like Layers and Objects, is null until assigned;
        /// check before reading.
        /// </summary>
        public Dictionary<string, string> DocUserText { get; set; }
        /// <summary>
        /// Kept as a string rather than a DateTime, so this class enforces no format.
        /// </summary>
        public string SnapshotTimeUtc { get; set; }
        /// <summary>
        /// Set separately from Objects, so it can differ from Objects.Count.
        /// </summary>
        public int ObjectCount { get; set; }
        public string Tag { get; set; }
        public string IdScheme { get; set; }
        public string Notes { get; set; }
        public string SavedByUser { get; set; }
        public string SavedByMachine { get; set; }
        public DeltaRecord LastChanges { get; set; }
        public List<LayerRecord> Layers { get; set; }
        public List<ObjectRecord> Objects { get; set; }
    }
    /// <summary>
    /// One layer's settings; the nullable members let a missing value stay distinct from false or
    /// zero.
    /// </summary>
    public class LayerRecord
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Color { get; set; }
        public bool? Visible { get; set; }
        public bool? Locked { get; set; }
        /// <summary>
        /// A plain string that nothing here matches against another layer's Id.
        /// </summary>
        public string ParentId { get; set; }
        public double? PlotWeight { get; set; }
        public string PlotColor { get; set; }
        public int? LinetypeIndex { get; set; }
        public int? MaterialIndex { get; set; }
    }

    /// <summary>
    /// One object's values; several attributes have a companion string property named with a Source
    /// suffix.
    /// </summary>
    public class ObjectRecord
    {
        public string Id { get; set; }
        public string Type { get; set; }
        public string Layer { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Jagged array, so the inner arrays may differ in length; no shape is enforced.
        /// </summary>
        public double[][] Bbox { get; set; }
        public string GeomHash { get; set; }
        public List<string> ParentIds { get; set; }
        public Dictionary<string, string> UserStrings { get; set; }
        public string Color { get; set; }
        public string ColorSource { get; set; }
        public int? MaterialIndex { get; set; }
        public string MaterialSource { get; set; }
        public int? LinetypeIndex { get; set; }
        public string LinetypeSource { get; set; }
        public double? PlotWeight { get; set; }
        public string PlotWeightSource { get; set; }
        public string PlotColor { get; set; }
        public string PlotColorSource { get; set; }
        public bool? Locked { get; set; }
        public bool? Visible { get; set; }
        public List<string> Groups { get; set; }
        /// <summary>
        /// Each metric is nullable, so an object may carry any subset of them.
        /// </summary>
        public double? Length { get; set; }
        public double? Area { get; set; }
        public double? Volume { get; set; }
        public double[] Centroid { get; set; }
        public bool? IsClosed { get; set; }
        public bool? IsPlanar { get; set; }
        public bool? IsPeriodic { get; set; }
        public int? Degree { get; set; }
        public int? FaceCount { get; set; }
        public int? EdgeCount { get; set; }
        public int? VertexCount { get; set; }
        public List<string> MetricsSkipped { get; set; }
    }
}
