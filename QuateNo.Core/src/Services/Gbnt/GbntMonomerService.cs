/*
 * Builds summary payloads for canal and road monomers from type-library entries. Canals get a
 * section profile from their style and invert coordinates over the length, while roads get a
 * four-point cross-section. Only counts and type fields are returned, not the geometry.
 */
using System;
using System.Linq;
using QuateNo.Core.Services.Canal;

namespace QuateNo.Core.Services.Gbnt;

public sealed class GbntMonomerService
{
    public object BuildCanalMonomer(GbntTypeLibraryService.CanalType type,double length=100,double bottomWidth=1.2,double depth=0.8)
    {
        // The style markers are checked in order, so a style containing "U" becomes uChannel even
        // if it also holds another marker. Any style with no marker falls back to trapezoid.
        var prof=CanalSectionGeometry.BuildProfile(type.ExistingStyle.Contains("U")?"uChannel":type.ExistingStyle.Contains("砖")?"brick":type.ExistingStyle.Contains("混凝土")?"rectangular":"trapezoid",bottomWidth,depth,1.5,0.3,0.2,0.2,0,0.1,1);
        // With fewer than two invert rows, a default pair falling from 100 to 99.8 is used.
        var inv=type.InvertRows.Count>=2?type.InvertRows:new[]{new GbntTypeLibraryService.InvertRow("0",100,"",""),new GbntTypeLibraryService.InvertRow("J",99.8,"","")};
        var coords=GbntTypeLibraryService.ExpandInvert(inv,0,length);
        return new{status="ok",kind="canal",typeName=type.Name,jointMaterial=type.JointMaterial,jointSpacing=type.JointSpacing,profileCount=prof.Count,invertCount=coords.Count,leftStructure=type.LeftStructure,rightStructure=type.RightStructure};
    }
    public object BuildRoadMonomer(GbntTypeLibraryService.RoadType type)
    {
        var hw=type.PavementWidth*0.5;
        // The outer shoulder edges sit at the shoulder heights, and the pavement edges sit at
        // zero, so profileCount is always 4.
        var coords=new(double,double)[]{(-hw-type.LeftShoulderWidth,type.LeftShoulderHeight),(-hw,0),(hw,0),(hw+type.RightShoulderWidth,type.RightShoulderHeight)};
        return new{status="ok",kind="road",typeName=type.Name,pavementWidth=type.PavementWidth,pavementSlope=type.PavementSlope,profileCount=coords.Length,leftWallType=type.LeftWallType,rightWallType=type.RightWallType};
    }
}
