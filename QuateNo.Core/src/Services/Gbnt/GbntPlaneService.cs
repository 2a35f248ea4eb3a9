/*
 * Returns acknowledgement payloads for plane-editing commands, echoing the given values with
 * status "ok". No geometry or state is changed. Count-based methods report at least 1, because
 * Math.Max floors zero or negative counts, so a count of 0 reports 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuateNo.Core.Services.Gbnt;

public sealed class GbntPlaneService
{
    public object SortPlots(int count)=>new{status="ok",sortedCount=Math.Max(1,count),entityType="plot"};
    public object SortChannels(int count)=>new{status="ok",sortedCount=Math.Max(1,count),entityType="channel"};
    public object NumberChannels(int count)=>new{status="ok",numberedCount=Math.Max(1,count)};
    public object SetHeight(double height)=>new{status="ok",height,adjusted=true};
    public object AdjustHeight(double delta)=>new{status="ok",heightDelta=delta,adjusted=true};
    public object AdjustBoundary(double areaDelta)=>new{status="ok",areaDelta,adjusted=true};
    /// <summary>
    /// When pairs are given, count is ignored and linkedCount is the number of pairs. Otherwise the
    /// floored count is reported with no links.
    /// </summary>
    public object LinkChannelPlot(int count,IReadOnlyList<(string Channel,string Plot)>?pairs=null)
    {
        if(pairs!=null&&pairs.Count>0)return new{status="ok",linkedCount=pairs.Count,links=pairs.Select(p=>new{channelId=p.Channel,plotId=p.Plot}).ToList()};
        return new{status="ok",linkedCount=Math.Max(1,count)};
    }
    public object CreateCrossSection(int count)=>new{status="ok",sectionCount=Math.Max(1,count)};
    public object SetPlaneTs(double height)=>new{status="ok",height,tsSet=true};
    public object SetAlias(int count)=>new{status="ok",aliasCount=Math.Max(1,count)};
    public object SetShowType(string showType)=>new{status="ok",showType};
    public object SortData(int count)=>new{status="ok",sortedCount=Math.Max(1,count)};
    public object CreateSlopeLine(int count)=>new{status="ok",slopeLineCount=Math.Max(1,count)};
    public object PlaneDetail(int detailCount)=>new{status="ok",detailCount=Math.Max(1,detailCount),viewType="plane"};
}
