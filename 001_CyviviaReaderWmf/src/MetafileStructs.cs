/*
 * Turns enhanced-metafile point records into managed record objects, read either from a
 * BinaryReader at a given stream offset or from a pointer to the record in unmanaged memory. Each
 * reader first takes the fixed part of the record: type, size, bounds and counts. It then checks
 * through EnsureWithinRecord that the counts fit the declared record size, and only after that
 * allocates arrays and copies the variable-length data that follows. The fixed part is 28 bytes,
 * or 32 when a polygon count comes before the point count, so the arrays start at those offsets.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

internal class MetafileStructs
{
    private static readonly int polyPolygonSize = Marshal.SizeOf(typeof(NativeGdi.PointsRecord));
    private static readonly int pointSize = Marshal.SizeOf(typeof(NativeGdi.POINTS));

    /// <summary>
    /// Seeks to the absolute stream position given by size, so the caller passes the record's start
    /// offset wherever the reader currently sits. The seven 4-byte fields read next make up the
    /// 28-byte fixed part.
    /// </summary>
    public static NativeGdi.PointsRecord ReadPointsRecord(BinaryReader reader, long size)
    {
        reader.BaseStream.Seek(size, SeekOrigin.Begin);
        var polypolygon = new NativeGdi.PointsRecord();
        polypolygon.header.recordType = reader.ReadUInt32();
        polypolygon.header.recordSize = reader.ReadUInt32();
        polypolygon.bounds.left = reader.ReadInt32();
        polypolygon.bounds.top = reader.ReadInt32();
        polypolygon.bounds.right = reader.ReadInt32();
        polypolygon.bounds.bottom = reader.ReadInt32();
        polypolygon.cntPts = reader.ReadUInt32();

        // The long cast keeps the product exact for any 32-bit count. With 1000 points the record
        // must declare at least 28 + 1000 * point size bytes. Both checks run before the array is
        // allocated, so a count that the record or the remaining stream cannot hold throws
        // FileFormatException instead of allocating.
        long pointsLength = (long)polypolygon.cntPts * pointSize;
        EnsureWithinRecord(polypolygon.header.recordSize, (7 << 2) + pointsLength);
        if (pointsLength > reader.BaseStream.Length - reader.BaseStream.Position)
            throw new FileFormatException("Record data exceeds the end of the stream.");

        var points = new NativeGdi.POINTS[polypolygon.cntPts];

        // Each point is two little-endian Int16 values, x then y, read in stream order.
        for (int i = 0; i < polypolygon.cntPts; i++)
        {
            points[i] = new NativeGdi.POINTS();
            points[i].x = reader.ReadInt16();
            points[i].y = reader.ReadInt16();
        }

        polypolygon.aPts = points;
        return polypolygon;
    }

    /// <summary>
    /// Marshals only the fixed part through PointsRecordNative, then copies the points one by one
    /// from pAddr + 28 + i * point size. The header's recordSize must cover them, or
    /// EnsureWithinRecord throws before any allocation.
    /// </summary>
    public static NativeGdi.PointsRecord ReadPointsRecordPtr(IntPtr pAddr)
    {
        var tPoly = (NativeGdi.PointsRecordNative)Marshal.PtrToStructure(pAddr, typeof(NativeGdi.PointsRecordNative));
        EnsureWithinRecord(tPoly.header.recordSize, (7 << 2) + (long)tPoly.cntPts * pointSize);

        var polypolygon = new NativeGdi.PointsRecord();
        polypolygon.bounds = tPoly.bounds;
        polypolygon.cntPts = tPoly.cntPts;
        polypolygon.header = tPoly.header;
        polypolygon.aPts = new NativeGdi.POINTS[tPoly.cntPts];
        int pPointsOffset = 7 << 2; // recordType, recordSize, bounds, cntPts

        for (var i = 0; i < tPoly.cntPts; i++)
        {
            var pPoints = InteropHelper.AddOffset(pAddr, pPointsOffset + i * Marshal.SizeOf(typeof(NativeGdi.POINTS)));
            polypolygon.aPts[i] = (NativeGdi.POINTS)Marshal.PtrToStructure(pPoints, typeof(NativeGdi.POINTS));
        }

        return polypolygon;
    }

    /// <summary>
    /// Same steps and result as ReadPointsRecordPtr.
    /// </summary>
    public static NativeGdi.PointsRecord ReadPointsRecordPtrAlt(IntPtr pAddr)
    {
        var tPoly = (NativeGdi.PointsRecordNative)Marshal.PtrToStructure(pAddr, typeof(NativeGdi.PointsRecordNative));
        EnsureWithinRecord(tPoly.header.recordSize, (7 << 2) + (long)tPoly.cntPts * pointSize);

        var polypolygon = new NativeGdi.PointsRecord();
        polypolygon.bounds = tPoly.bounds;
        polypolygon.cntPts = tPoly.cntPts;
        polypolygon.header = tPoly.header;
        polypolygon.aPts = new NativeGdi.POINTS[tPoly.cntPts];
        int pPointsOffset = 7 << 2; // recordType, recordSize, bounds, cntPts

        for (var i = 0; i < tPoly.cntPts; i++)
        {
            var pPoints = InteropHelper.AddOffset(pAddr, pPointsOffset + i * Marshal.SizeOf(typeof(NativeGdi.POINTS)));
            polypolygon.aPts[i] = (NativeGdi.POINTS)Marshal.PtrToStructure(pPoints, typeof(NativeGdi.POINTS));
        }

        return polypolygon;
    }

    /// <summary>
    /// Works like ReadPointsRecordPtr but with POINTL entries, so both the size check and the
    /// stride use the marshalled POINTL size.
    /// </summary>
    public static NativeGdi.PointLRecord ReadPointLRecordPtr(IntPtr pAddr)
    {
        var tPoly = (NativeGdi.PointLRecordNative)Marshal.PtrToStructure(pAddr, typeof(NativeGdi.PointLRecordNative));
        EnsureWithinRecord(tPoly.header.recordSize, (7 << 2) + (long)tPoly.cntPts * Marshal.SizeOf(typeof(NativeGdi.POINTL)));

        var polygon = new NativeGdi.PointLRecord();
        polygon.bounds = tPoly.bounds;
        polygon.cntPts = tPoly.cntPts;
        polygon.header = tPoly.header;
        polygon.aPts = new NativeGdi.POINTL[tPoly.cntPts];
        int pPointsOffset = 7 << 2; // recordType, recordSize, bounds, cntPts

        for (int i = 0; i < tPoly.cntPts; i++)
        {
            var pTr = InteropHelper.AddOffset(pAddr, pPointsOffset + i * Marshal.SizeOf(typeof(NativeGdi.POINTL)));
            polygon.aPts[i] = (NativeGdi.POINTL)Marshal.PtrToStructure(pTr, typeof(NativeGdi.POINTL));
        }

        return polygon;
    }

    /// <summary>
    /// Layout: cntPts sits at 28, the cntPolygons uint counts start at 32, and the points follow
    /// them. The size check therefore adds 32, plus 4 per count, plus the size of the points.
    /// </summary>
    public static NativeGdi.PolyPolyRecord ReadPolyPolyRecordPtr(IntPtr pAddr)
    {
        var polylineStruct = (NativeGdi.PolyPolyRecordNative)Marshal.PtrToStructure(pAddr, typeof(NativeGdi.PolyPolyRecordNative));
        EnsureWithinRecord(polylineStruct.header.recordSize,
                           (8 << 2) + (long)polylineStruct.cntPolygons * Marshal.SizeOf(typeof(uint))
                           + (long)polylineStruct.cntPts * pointSize);
        var polyline = new NativeGdi.PolyPolyRecord();

        polyline.bounds = polylineStruct.bounds;
        polyline.cntPts = polylineStruct.cntPts;
        polyline.header = polylineStruct.header;
        polyline.cntPolygons = polylineStruct.cntPolygons;
        polyline.aPolyCounts = new UInt32[polylineStruct.cntPolygons];
        polyline.aPts = new NativeGdi.POINTS[polylineStruct.cntPts];

        int offset = 7 << 2; // recordType, recordSize, bounds, cntPolygons

        // offset is advanced before each read, so the first count comes from 32, not 28. With two
        // polygons the reads happen at 32 and 36, which leaves offset at 36.
        for (int i = 0; i < polylineStruct.cntPolygons; i++)
        {
            offset += Marshal.SizeOf(typeof(uint));
            var pTr = InteropHelper.AddOffset(pAddr, offset);
            polyline.aPolyCounts[i] = (uint)Marshal.PtrToStructure(pTr, typeof(uint));
        }

        // Steps past the last count to where the points begin. In the example this gives 36 + 4 =
        // 40 = 32 + 2 * 4, and with no polygons it gives 28 + 4 = 32.
        offset += 4;

        for (int i = 0; i < polylineStruct.cntPts; i++)
        {
            var pPoints = InteropHelper.AddOffset(pAddr, offset + i * Marshal.SizeOf(typeof(NativeGdi.POINTS)));
            polyline.aPts[i] = (NativeGdi.POINTS)Marshal.PtrToStructure(pPoints, typeof(NativeGdi.POINTS));
        }

        return polyline;
    }

    /// <summary>
    /// All points come first, followed by a trailing table of one byte per point. The check
    /// therefore needs 28 + count * (point size + 1) bytes.
    /// </summary>
    public static NativeGdi.BytePointsRecord ReadBytePointsRecordPtr(IntPtr pAddr)
    {
        var tBezier = (NativeGdi.BytePointsRecordNative)Marshal.PtrToStructure(pAddr, typeof(NativeGdi.BytePointsRecordNative));
        EnsureWithinRecord(tBezier.header.recordSize, (7 << 2) + (long)tBezier.cntPts * (pointSize + 1));

        var bezier = new NativeGdi.BytePointsRecord();
        bezier.bounds = tBezier.bounds;
        bezier.cntPts = tBezier.cntPts;
        bezier.header = tBezier.header;
        bezier.aPts = new NativeGdi.POINTS[tBezier.cntPts];
        bezier.intercepTable = new byte[tBezier.cntPts];
        int pPointsOffset = 7 << 2; // recordType, recordSize, bounds, cntPts

        for (int i = 0; i < tBezier.cntPts; i++)
        {
            var pTr = InteropHelper.AddOffset(pAddr, pPointsOffset + i * Marshal.SizeOf(typeof(NativeGdi.POINTS)));
            bezier.aPts[i] = (NativeGdi.POINTS)Marshal.PtrToStructure(pTr, typeof(NativeGdi.POINTS));
        }

        // The byte table starts right after the last point and replaces the array allocated above.
        bezier.intercepTable = GetByteOfStructs(pAddr,
                                                pPointsOffset + (int)(tBezier.cntPts * Marshal.SizeOf(typeof(NativeGdi.POINTS))),
                                                (int)tBezier.cntPts);

        return bezier;
    }

    /// <summary>
    /// Same as ReadPointLRecordPtr, but it steps through points with a fixed 8-byte stride and
    /// checks 28 + 8 bytes per point, whatever the marshalled POINTL size is.
    /// </summary>
    public static NativeGdi.PointLRecord ReadPointLRecordFixedPtr(IntPtr pAddr)
    {
        var tPoly = (NativeGdi.PointLRecordNative)Marshal.PtrToStructure(pAddr, typeof(NativeGdi.PointLRecordNative));
        EnsureWithinRecord(tPoly.header.recordSize, (7 << 2) + (long)tPoly.cntPts * 8);

        var polygon = new NativeGdi.PointLRecord();
        polygon.bounds = tPoly.bounds;
        polygon.cntPts = tPoly.cntPts;
        polygon.header = tPoly.header;
        polygon.aPts = new NativeGdi.POINTL[tPoly.cntPts];
        int pPointsOffset = 7 << 2; // recordType, recordSize, bounds, cntPts

        for (int i = 0; i < tPoly.cntPts; i++)
        {
            var pTr = InteropHelper.AddOffset(pAddr, pPointsOffset + i * 8);
            polygon.aPts[i] = (NativeGdi.POINTL)Marshal.PtrToStructure(pTr, typeof(NativeGdi.POINTL));
        }

        return polygon;
    }


    /// <summary>
    /// The uint recordSize widens to long for the comparison, so a required size beyond uint range
    /// also throws, while an exact match passes.
    /// </summary>
    private static void EnsureWithinRecord(uint recordSize, long requiredSize)
    {
        if (requiredSize > recordSize)
            throw new FileFormatException("Record data exceeds the declared record size.");
    }

    /// <summary>
    /// Copies count bytes starting at pSource + offset, one ReadByte per byte. A count of zero
    /// gives an empty array.
    /// </summary>
    private static byte[] GetByteOfStructs(IntPtr pSource, int offset, int count)
    {
        var res = new byte[count];
        for (int i = 0; i < count; i++)
            res[i] = Marshal.ReadByte(pSource, i + offset);

        return res;
    }
}
