/*
 * Template record whose defaults, module "GQ", parameter type "CanalSection" and JSON "{}", apply
 * to any instance not filled from the database; both dates are plain text.
 */
namespace QuateNo.Core.Models;

/// <summary>
/// Plain data model for the ls_template table.
/// </summary>
public sealed class LsTemplate
{
    public int Id { get; set; }
    public string Module { get; set; } = "GQ";
    public string TemplateName { get; set; } = string.Empty;
    public string ParameterType { get; set; } = "CanalSection";
    public string ParameterJson { get; set; } = "{}";
    public int Version { get; set; } = 1;
    public string CreateDate { get; set; } = string.Empty;
    public string UpdateDate { get; set; } = string.Empty;
    public int? SyncId { get; set; }
    public int DirtyFlag { get; set; }
}
