/*
 * Turns centerline polylines into summary records with point counts and lengths, builds an IPC
 * payload from them, and finds points at given chainages along a polyline. Convert and StakeAlong
 * both measure with PolyLength, and StakeAlong places each point with PointAt. No state is kept
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuateNo.Core.Services.Gbnt;

public sealed class GbntCenterlineService
{
    /// <summary>
    /// ToIpc only tallies these four kinds in byKind.
    /// </summary>
    public static readonly string[] RequiredKinds = ["irrigation","drain","road","ridge"];
    public sealed record Centerline(string Kind, string Layer, IReadOnlyList<(double X,double Y)> Points, string TypeName);
    public sealed record ConvertedEntity(string Kind,string Layer,string TypeName,int PointCount,double Length);
    public IReadOnlyList<ConvertedEntity> Convert(IReadOnlyList<Centerline> lines){
        return lines.Select(l=>new ConvertedEntity(l.Kind,l.Layer,l.TypeName??"",l.Points.Count,PolyLength(l.Points))).ToList();
    }
    /// <summary>
    /// Matching in byKind ignores case, and an entity of any other kind still counts toward
    /// convertedCount and appears in entities.
    /// </summary>
    public object ToIpc(IReadOnlyList<ConvertedEntity> entities)=>new{status="ok",convertedCount=entities.Count,byKind=RequiredKinds.ToDictionary(k=>k,k=>entities.Count(e=>e.Kind.Equals(k,StringComparison.OrdinalIgnoreCase))),entities=entities.Select(e=>new{e.Kind,e.Layer,e.TypeName,e.PointCount,e.Length})};
    /// <summary>
    /// Out-of-range chainages are clamped for placement but keep their own station. For
    /// (0,0),(3,4),(3,10), which is 11 long, chainage 20 gives (20,3,10).
    /// </summary>
    public IReadOnlyList<(double Station,double X,double Y)> StakeAlong(IReadOnlyList<(double,double)> centerline,IReadOnlyList<double> chainages){var tot=PolyLength(centerline);var o=new List<(double,double,double)>();foreach(var s in chainages){var d=Math.Clamp(s,0,tot);var p=PointAt(centerline,d);o.Add((s,p.Item1,p.Item2));}return o;}
    private static double PolyLength(IReadOnlyList<(double X,double Y)> pts){double t=0;for(int i=1;i<pts.Count;i++)t+=Dist(pts[i-1],pts[i]);return t;}
    /// <summary>
    /// Walks the segments, taking each one's length off the remaining distance. For the path above,
    /// a distance of 7 is 2 into the 6-long second segment, which gives (3,6). A zero-length
    /// segment uses t=0, and one point returns itself.
    /// </summary>
    private static (double,double) PointAt(IReadOnlyList<(double X,double Y)> pts,double d){if(pts.Count==0)return(0,0);double a=d;for(int i=1;i<pts.Count;i++){double s=Dist(pts[i-1],pts[i]);if(a<=s||i==pts.Count-1){double t=s<1e-9?0:a/s;return(pts[i-1].X+t*(pts[i].X-pts[i-1].X),pts[i-1].Y+t*(pts[i].Y-pts[i-1].Y));}a-=s;}return pts[^1];}
    private static double Dist((double X,double Y)a,(double X,double Y)b)=>Math.Sqrt((b.X-a.X)*(b.X-a.X)+(b.Y-a.Y)*(b.Y-a.Y));
}
