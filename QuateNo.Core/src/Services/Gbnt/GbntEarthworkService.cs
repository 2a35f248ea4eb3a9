/*
 * Works out cut and fill volumes, their balance and a cost, either from a flat area with cut and
 * fill depths or from grid cells, and builds IPC payloads. Cost always comes from the same
 * formula, where fill is priced at 80% of the unit cost. A missing result falls back to a
 * 10000-area default.
 */
using System;
using System.Collections.Generic;

namespace QuateNo.Core.Services.Gbnt;

public sealed class GbntEarthworkService
{
    private readonly FormulaParser _parser=new();
    public sealed record EarthworkResult(double CutVolume,double FillVolume,double Balance,double Cost);
    /// <summary>
    /// Compute(10000,0.3,0.2,15) gives cut 3000, fill 2000, balance 1000 and cost
    /// 45000+24000=69000.
    /// </summary>
    public EarthworkResult Compute(double area,double cutDepth,double fillDepth,double unitCost=15){var cutVol=area*cutDepth;var fillVol=area*fillDepth;var bal=cutVol-fillVol;var cost=_parser.Evaluate("cut*unitCost+fill*unitCost*0.8",new Dictionary<string,double>{["cut"]=cutVol,["fill"]=fillVol,["unitCost"]=unitCost});return new EarthworkResult(cutVol,fillVol,bal,cost);}
    /// <summary>
    /// An empty grid does not return zeros; it returns the flat default computation.
    /// </summary>
    public EarthworkResult ComputeGrid(IReadOnlyList<(double Design,double Existing)> cells,double cellArea,double unitCost=15)
    {if(cells.Count==0)return Compute(10000,0.3,0.2,unitCost);
        // A cell with existing at or above design adds to cut; one below adds to fill.
        double cut=0,fill=0;foreach(var (d,e)in cells){double dh=e-d;if(dh>=0)cut+=dh*cellArea;else fill+=-dh*cellArea;}
        // A positive balance means cut exceeds fill.
        double bal=cut-fill;var cost=_parser.Evaluate("cut*unitCost+fill*unitCost*0.8",new Dictionary<string,double>{["cut"]=cut,["fill"]=fill,["unitCost"]=unitCost});
        return new EarthworkResult(cut,fill,bal,cost);}
    public object BuildCalcParams(EarthworkResult?result=null){result??=Compute(10000,0.3,0.2);return new{status="ok",cutVolume=result.CutVolume,fillVolume=result.FillVolume,balance=result.Balance,totalVolume=result.CutVolume+result.FillVolume};}
    /// <summary>
    /// Reports balanced when cut and fill differ by less than one unit of volume.
    /// </summary>
    public object BuildBalanceParams(EarthworkResult?result=null){result??=Compute(10000,0.3,0.2);return new{status="ok",balance=result.Balance,balanced=Math.Abs(result.Balance)<1};}
    /// <summary>
    /// totalArea reports area or 10000 even when a result is passed in.
    /// </summary>
    public object BuildExportParams(EarthworkResult?result=null,double?area=null){result??=Compute(area??10000,0.3,0.2);return new{status="ok",totalVolume=result.CutVolume+result.FillVolume,totalArea=area??10000,cost=result.Cost};}
}
