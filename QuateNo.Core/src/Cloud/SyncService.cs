/*
 * Keeps local repository rows in step with a cloud sync API, with one push and one pull method per
 * table, plus PullAllAsync and PushAllAsync that run them in a fixed order. A push gathers a
 * repository's dirty rows and sends them as one batch tagged with a table name. When a reply
 * arrives, MarkPushed stamps each sent row, by position, with the server sync id and version. A
 * pull requests records changed since an optional time and upserts them; project-bound tables
 * first turn the server project id into a local project, so projects must already be stored
 * locally. Templates and projects skip incoming records whose sync id matches a locally dirty row,
 * and have conflict detect and resolve methods that the caller drives.
 */
using QuateNo.Core.Models;
using QuateNo.Core.Repositories;
using QuateNo.Core.Services;
using System.Text.Json;

namespace QuateNo.Core.Cloud;

public sealed class SyncService
{
    private readonly QualabexApiClient _api;
    /// <summary>
    /// Each repository wraps one local table; the first constructor opens all of them on the same
    /// database path.
    /// </summary>
    private readonly TemplateRepository _templates;
    private readonly ProjectRepository _projects;
    private readonly SectionRowRepository _sections;
    private readonly DynamicDrawRepository _dynamicDraws;
    private readonly GbntPlotRepository _gbntPlots;
    private readonly ChannelDikeRepository _channelDikes;
    private readonly SavedataRepository _savedata;
    private readonly AqueductBentRepository _aqueductBents;

    /// <summary>
    /// Every repository gets the same dbPath, so a null path reaches each repository unchanged.
    /// </summary>
    public SyncService(QualabexApiClient api, string? dbPath = null)
    {
        _api = api;
        _templates = new TemplateRepository(dbPath);
        _projects = new ProjectRepository(dbPath);
        _sections = new SectionRowRepository(dbPath);
        _dynamicDraws = new DynamicDrawRepository(dbPath);
        _gbntPlots = new GbntPlotRepository(dbPath);
        _channelDikes = new ChannelDikeRepository(dbPath);
        _savedata = new SavedataRepository(dbPath);
        _aqueductBents = new AqueductBentRepository(dbPath);
    }

    /// <summary>供集成测试或自定义 DB 路径传入仓储实例。</summary>
    public SyncService(
        QualabexApiClient api,
        TemplateRepository templates,
        ProjectRepository projects,
        SectionRowRepository sections,
        DynamicDrawRepository? dynamicDraws = null,
        GbntPlotRepository? gbntPlots = null,
        ChannelDikeRepository? channelDikes = null,
        SavedataRepository? savedata = null,
        AqueductBentRepository? aqueductBents = null)
    {
        _api = api;
        _templates = templates;
        _projects = projects;
        _sections = sections;
        // A repository that is not supplied is created with a null path, not with the path of the
        // repositories that were passed in.
        _dynamicDraws = dynamicDraws ?? new DynamicDrawRepository(null);
        _gbntPlots = gbntPlots ?? new GbntPlotRepository(null);
        _channelDikes = channelDikes ?? new ChannelDikeRepository(null);
        _savedata = savedata ?? new SavedataRepository(null);
        _aqueductBents = aqueductBents ?? new AqueductBentRepository(null);
    }

    /// <summary>
    /// 上传 qualabex_savedata。
    /// </summary>
    public async Task<int> PushSavedataAsync(CancellationToken ct = default)
    {
        // GetDirty supplies the rows with a pending local change; an empty list skips the network
        // call entirely.
        IReadOnlyList<LsSavedata> dirty = _savedata.GetDirty();
        if (dirty.Count == 0)
        {
            return 0;
        }

        // The API client serializes this anonymous object, so its property names are the wire
        // field names; records keep the order of dirty, and MarkPushed depends on that order.
        var req = new
        {
            tableName = "qualabex_savedata",
            records = dirty.Select(s => new
            {
                syncId = s.SyncId,
                dataType = s.DataType,
                dataKey = s.DataKey,
                dataInfo = s.DataInfo,
                version = s.Version
            }).ToList()
        };

        // A reply that is not a JsonElement, such as null, leaves every row dirty and reports 0,
        // so the same rows go out again on the next push.
        if (await _api.PushSyncAsync(req, ct) is not JsonElement reply)
        {
            return 0;
        }

        MarkPushed(reply, dirty, (s, syncId, version) => _savedata.MarkSynced(s.Id, syncId, version));
        // The count is the number of rows sent, not the number the reply stamped.
        return dirty.Count;
    }

    /// <summary>斜井/暗涵支墩：项目相关（要求本地 project.sync_id 已映射）。</summary>
    public async Task<int> PushChannelDikeAsync(CancellationToken ct = default)
    {
        IReadOnlyList<LsChannelDike> dirty = _channelDikes.GetDirty();
        if (dirty.Count == 0)
        {
            return 0;
        }

        List<object> records = new List<object>();
        List<LsChannelDike> sent = new List<LsChannelDike>();
        int skipped = 0;
        foreach (LsChannelDike d in dirty)
        {
            // A row needs its project's server sync id; both a missing project and one not yet
            // pushed count as skipped.
            LsProject? proj = _projects.GetById((int)d.ProjectId);
            if (proj?.SyncId is null)
            {
                skipped++;
                continue;
            }

            // sent is filled in step with records, so index i of both lists refers to the same row
            // when MarkPushed reads reply record i.
            sent.Add(d);

            // projectSyncId and projectId both carry the project's server sync id, not the local
            // id.
            records.Add(new
            {
                syncId = d.SyncId,
                projectSyncId = proj.SyncId,
                projectId = proj.SyncId,
                channelName = d.ChannelName,
                dikeInfoJson = d.DikeInfoJson,
                version = d.Version
            });
        }

        // The skipped count is added, not assigned, so the total grows across calls until
        // PushAllAsync resets it. Example: 3 dirty rows, one of them in a project with no sync id,
        // give skipped 1, two records and a return of 2.
        LastPushSkippedUnsyncedProject += skipped;

        // If every row was skipped, no request is made.
        if (records.Count == 0)
        {
            return 0;
        }

        var req = new
        {
            tableName = "qualabex_channel_dike",
            records
        };

        if (await _api.PushSyncAsync(req, ct) is not JsonElement reply)
        {
            return 0;
        }

        // Only rows that were actually sent are marked; rows skipped for lack of a project sync id
        // stay dirty and are tried again on a later push.
        MarkPushed(reply, sent, (d, syncId, version) => _channelDikes.MarkSynced(d.Id, syncId, version));
        return records.Count;
    }

    public async Task<int> PullChannelDikeAsync(DateTimeOffset? since = null, CancellationToken ct = default)
    {
        // since goes out as a UTC DateTime, or as null when no time is given.
        QualabexSyncPullResponse? pull = await _api.PullSyncAsync(
            new { tableName = "qualabex_channel_dike", since = since?.UtcDateTime }, ct);
        // A null response or a null record list counts as nothing pulled; this table has no REST
        // fallback.
        if (pull?.Records == null)
        {
            return 0;
        }

        int count = 0;
        foreach (JsonElement el in pull.Records)
        {
            // Records attach to a local project through the server project id; a record without
            // one, or whose project is not stored locally, is skipped and not counted.
            int? serverProjectId = SyncRecordMapper.GetServerProjectId(el);
            if (serverProjectId is null)
            {
                continue;
            }

            LsProject? localProject = _projects.GetBySyncId(serverProjectId.Value);
            if (localProject == null)
            {
                continue;
            }

            // The mapper receives the local project id, so the stored row points at the local
            // project rather than the server one.
            _channelDikes.UpsertFromCloud(SyncRecordMapper.ToChannelDike(el, localProject.Id));
            count++;
        }

        return count;
    }

    public async Task<int> PullSavedataAsync(DateTimeOffset? since = null, CancellationToken ct = default)
    {
        QualabexSyncPullResponse? pull = await _api.PullSyncAsync(
            new { tableName = "qualabex_savedata", since = since?.UtcDateTime }, ct);
        if (pull?.Records == null)
        {
            return 0;
        }

        int count = 0;
        foreach (JsonElement el in pull.Records)
        {
            // Every record is upserted and counted, without the pending-local check used for
            // templates and projects.
            _savedata.UpsertFromCloud(SyncRecordMapper.ToSavedata(el));
            count++;
        }
        return count;
    }

    public async Task<int> PushAqueductBentAsync(CancellationToken ct = default)
    {
        IReadOnlyList<LsAqueductBent> dirty = _aqueductBents.GetDirty();
        if (dirty.Count == 0)
        {
            return 0;
        }

        List<object> records = new List<object>();
        List<LsAqueductBent> sent = new List<LsAqueductBent>();
        int skipped = 0;
        foreach (LsAqueductBent a in dirty)
        {
            // Same project resolution as the channel dike push: rows whose project has no sync id
            // stay dirty and add to the skipped total.
            LsProject? proj = _projects.GetById((int)a.ProjectId);
            if (proj?.SyncId is null)
            {
                skipped++;
                continue;
            }

            sent.Add(a);

            records.Add(new
            {
                syncId = a.SyncId,
                projectSyncId = proj.SyncId,
                projectId = proj.SyncId,
                name = a.Name,
                type = a.Type,
                dataJson = a.DataJson,
                version = a.Version
            });
        }

        LastPushSkippedUnsyncedProject += skipped;

        if (records.Count == 0)
        {
            return 0;
        }

        var req = new
        {
            tableName = "qualabex_aqueduct_bent",
            records
        };

        if (await _api.PushSyncAsync(req, ct) is not JsonElement reply)
        {
            return 0;
        }

        // Only rows in sent are stamped, and they match records one to one by index.
        MarkPushed(reply, sent, (a, syncId, version) => _aqueductBents.MarkSynced(a.Id, syncId, version));
        return records.Count;
    }

    public async Task<int> PullAqueductBentAsync(DateTimeOffset? since = null, CancellationToken ct = default)
    {
        QualabexSyncPullResponse? pull = await _api.PullSyncAsync(
            new { tableName = "qualabex_aqueduct_bent", since = since?.UtcDateTime }, ct);
        if (pull?.Records == null)
        {
            return 0;
        }

        int count = 0;
        foreach (JsonElement el in pull.Records)
        {
            // As with channel dikes, records without a resolvable local project are skipped and
            // left out of the count.
            int? serverProjectId = SyncRecordMapper.GetServerProjectId(el);
            if (serverProjectId is null)
            {
                continue;
            }

            LsProject? localProject = _projects.GetBySyncId(serverProjectId.Value);
            if (localProject == null)
            {
                continue;
            }

            _aqueductBents.UpsertFromCloud(SyncRecordMapper.ToAqueductBent(el, localProject.Id));
            count++;
        }

        return count;
    }

    /// <summary>
    /// 本次 <see cref="PushAllAsync"/> 因项目未同步而跳过的条目数（如 ChannelDike、AqueductBent）。
    /// 每次 <see cref="PushAllAsync"/> 前重置。
    /// </summary>
    public int LastPushSkippedUnsyncedProject { get; private set; }

    public async Task<int> PullTemplatesAsync(DateTimeOffset? since = null, CancellationToken ct = default)
    {
        // Sync ids of locally dirty templates are captured before the pull so that cloud copies of
        // those rows are skipped. A dirty row with no sync id adds null, which IsPendingLocally
        // never matches.
        List<int?> pending = _templates.GetDirty().Select(t => t.SyncId).ToList();
        QualabexSyncPullResponse? pull = null;
        try
        {
            // The catch below takes any exception from this call and leaves pull null, which sends
            // control to the REST fallback.
            pull = await _api.PullSyncAsync(new { tableName = "qualabex_template", since = since?.UtcDateTime }, ct);
        }
        catch { /* 仍回退旧 REST */ }

        // The sync result is used only when it has at least one record; a null response, null
        // records or an empty list all fall through to GetTemplatesAsync.
        if (pull?.Records is { Count: > 0 })
        {
            int count = 0;
            foreach (JsonElement el in pull.Records)
            {
                // The mapped template may be null; cloud?.SyncId then yields null, so the row does
                // not count as pending.
                LsTemplate? cloud = SyncRecordMapper.ToTemplate(el);
                if (IsPendingLocally(pending, cloud?.SyncId))
                {
                    continue;
                }

                _templates.UpsertFromCloud(cloud);
                count++;
            }

            return count;
        }

        // The REST fallback maps each DTO by hand: dto.Id becomes the sync id and DirtyFlag 0
        // stores the row as clean. It applies the same pending filter.
        IReadOnlyList<QualabexTemplateDto> remote = await _api.GetTemplatesAsync(since, ct);
        int mapped = 0;
        foreach (QualabexTemplateDto dto in remote)
        {
            if (IsPendingLocally(pending, dto.Id))
            {
                continue;
            }

            _templates.UpsertFromCloud(new LsTemplate
            {
                SyncId = dto.Id,
                Module = dto.Module,
                TemplateName = dto.ResolvedTemplateName,
                ParameterType = dto.ParameterType,
                ParameterJson = dto.ParameterJson,
                Version = dto.Version,
                DirtyFlag = 0
            });
            mapped++;
        }

        return mapped;
    }

    public async Task<int> PushTemplatesAsync(CancellationToken ct = default)
    {
        IReadOnlyList<LsTemplate> dirty = _templates.GetDirty();
        if (dirty.Count == 0)
        {
            return 0;
        }

        var req = new
        {
            tableName = "qualabex_template",
            records = dirty.Select(t => new
            {
                syncId = t.SyncId,
                module = t.Module,
                templateName = t.TemplateName,
                parameterType = t.ParameterType,
                parameterJson = t.ParameterJson,
                version = t.Version
            }).ToList()
        };

        if (await _api.PushSyncAsync(req, ct) is not JsonElement reply)
        {
            return 0;
        }

        // Each dirty template takes back the sync id and version found at its index in the reply.
        MarkPushed(reply, dirty, (t, syncId, version) => _templates.MarkSynced(t.Id, syncId, version));
        return dirty.Count;
    }

    public async Task<int> PullDynamicDrawsAsync(DateTimeOffset? since = null, CancellationToken ct = default)
    {
        QualabexSyncPullResponse? pull = await _api.PullSyncAsync(
            new { tableName = "qualabex_dynamic_draw", since = since?.UtcDateTime }, ct);
        // Exceptions from the sync pull are not caught here; only a null or empty record list
        // switches to the REST endpoint.
        if (pull?.Records is null || pull.Records.Count == 0)
        {
            IReadOnlyList<QualabexDynamicDrawDto> remote = await _api.GetDynamicDrawsAsync(since, ct);
            int mapped = 0;
            foreach (QualabexDynamicDrawDto dto in remote)
            {
                // Fallback rows are stored clean, with the DTO id as their sync id; no
                // pending-local check is made for dynamic draws.
                _dynamicDraws.UpsertFromCloud(new LsDynamicDraw
                {
                    SyncId = dto.Id,
                    DdpType = dto.DdpType,
                    DdpName = dto.DdpName,
                    DdpParamJson = dto.DdpParamJson,
                    Version = dto.Version,
                    DirtyFlag = 0
                });
                mapped++;
            }
            return mapped;
        }

        int count = 0;
        foreach (JsonElement el in pull.Records)
        {
            // Every sync record is upserted and counted as it comes.
            _dynamicDraws.UpsertFromCloud(SyncRecordMapper.ToDynamicDraw(el));
            count++;
        }
        return count;
    }

    public async Task<int> PushDynamicDrawsAsync(CancellationToken ct = default)
    {
        IReadOnlyList<LsDynamicDraw> dirty = _dynamicDraws.GetDirty();
        if (dirty.Count == 0)
        {
            return 0;
        }

        var req = new
        {
            tableName = "qualabex_dynamic_draw",
            records = dirty.Select(d => new
            {
                syncId = d.SyncId,
                ddpType = d.DdpType,
                ddpName = d.DdpName,
                ddpParamJson = d.DdpParamJson,
                version = d.Version
            }).ToList()
        };

        if (await _api.PushSyncAsync(req, ct) is not JsonElement reply) return 0;

        // Stamps rows by position, as in the other pushes; a failed reply returns 0 and keeps them
        // dirty.
        MarkPushed(reply, dirty, (d, syncId, version) => _dynamicDraws.MarkSynced(d.Id, syncId, version));
        return dirty.Count;
    }

    public async Task<int> PullProjectsAsync(DateTimeOffset? since = null, CancellationToken ct = default)
    {
        int total = 0;
        // Pending sync ids are read once, before both pulls, but only project records are filtered
        // by them; section rows are upserted regardless.
        List<int?> pending = _projects.GetDirty().Select(x => x.SyncId).ToList();
        QualabexSyncPullResponse? p = await _api.PullSyncAsync(
            new { tableName = "qualabex_project", since = since?.UtcDateTime }, ct);
        // An empty but non-null record list is taken as the answer and does not trigger the REST
        // fallback.
        if (p?.Records is not null)
        {
            foreach (JsonElement el in p.Records)
            {
                LsProject? cloud = SyncRecordMapper.ToProject(el);
                if (IsPendingLocally(pending, cloud?.SyncId))
                {
                    continue;
                }

                _projects.UpsertFromCloud(cloud);
                total++;
            }
        }
        else
        {
            // The fallback uses MapProject, so these rows are also stored clean.
            IReadOnlyList<QualabexProjectDto> remote = await _api.GetProjectsAsync(since, ct);
            foreach (QualabexProjectDto dto in remote)
            {
                if (IsPendingLocally(pending, dto.Id))
                {
                    continue;
                }

                _projects.UpsertFromCloud(MapProject(dto));
                total++;
            }
        }

        // Section rows are pulled after projects so that GetBySyncId can find projects created by
        // the upserts above.
        QualabexSyncPullResponse? sPull = await _api.PullSyncAsync(
            new { tableName = "qualabex_section_row", since = since?.UtcDateTime }, ct);
        if (sPull?.Records is not null)
        {
            foreach (JsonElement el in sPull.Records)
            {
                int? serverProjectId = SyncRecordMapper.GetServerProjectId(el);
                if (serverProjectId is null)
                {
                    continue;
                }

                LsProject? localProject = _projects.GetBySyncId(serverProjectId.Value);
                if (localProject == null)
                {
                    continue;
                }

                _sections.UpsertFromCloud(SyncRecordMapper.ToSectionRow(el, localProject.Id));
                total++;
            }
        }

        // total adds projects and section rows together: 2 projects and 5 section rows give 7.
        return total;
    }

    public async Task<int> PushProjectsAsync(CancellationToken ct = default)
    {
        IReadOnlyList<LsProject> dirtyProjects = _projects.GetDirty();
        IReadOnlyList<LsSectionRow> dirtySections = _sections.GetDirty();
        // Both lists are read before any request, so a section row that becomes dirty during this
        // call waits for the next push.
        if (dirtyProjects.Count == 0 && dirtySections.Count == 0)
        {
            return 0;
        }

        int count = 0;

        if (dirtyProjects.Count > 0)
        {
            var req = new
            {
                tableName = "qualabex_project",
                records = dirtyProjects.Select(p => new
                {
                    syncId = p.SyncId,
                    projectName = p.ProjectName,
                    versionTag = p.VersionTag,
                    type = p.Type,
                    version = p.Version
                }).ToList()
            };

            // Each pushed project takes its server id here, before its section rows go out below.
            if (await _api.PushSyncAsync(req, ct) is JsonElement reply)
            {
                // A failed project push does not stop the section step; rows whose projects still
                // lack a sync id are then left out there.
                MarkPushed(reply, dirtyProjects, (p, syncId, version) => _projects.MarkSynced(p.Id, syncId, version));
                count += dirtyProjects.Count;
            }
        }

        if (dirtySections.Count > 0)
        {
            List<object> sectionRecords = new List<object>();
            List<LsSectionRow> sentSections = new List<LsSectionRow>();
            foreach (LsSectionRow s in dirtySections)
            {
                // The lookup runs after the project push, so a project stamped moments ago now has
                // its sync id. Rows skipped here do not add to LastPushSkippedUnsyncedProject.
                LsProject? proj = _projects.GetById(s.ProjectId);
                if (proj?.SyncId is null)
                {
                    continue;
                }

                sentSections.Add(s);

                sectionRecords.Add(new
                {
                    syncId = s.SyncId,
                    projectSyncId = proj.SyncId,
                    projectId = proj.SyncId,
                    rowIndex = s.RowIndex,
                    freezeData = s.FreezeData,
                    noFreezeData = s.NoFreezeData,
                    version = s.Version
                });
            }

            if (sectionRecords.Count > 0)
            {
                var secReq = new
                {
                    tableName = "qualabex_section_row",
                    records = sectionRecords
                };

                // Rows left out of the request stay dirty for a later push.
                if (await _api.PushSyncAsync(secReq, ct) is JsonElement secReply)
                {
                    MarkPushed(secReply, sentSections, (s, syncId, version) => _sections.MarkSynced(s.Id, syncId, version));
                    // count ends as sent projects plus sent section rows.
                    count += sentSections.Count;
                }
            }
        }

        return count;
    }

    public async Task<int> PullGbntPlotsAsync(DateTimeOffset? since = null, CancellationToken ct = default)
    {
        QualabexSyncPullResponse? pull = await _api.PullSyncAsync(
            new { tableName = "qualabex_gbnt_plot", since = since?.UtcDateTime }, ct);
        if (pull?.Records == null)
        {
            return 0;
        }

        int count = 0;
        foreach (JsonElement el in pull.Records)
        {
            // Gbnt plots have no project link and no pending filter; each record is upserted as it
            // comes.
            _gbntPlots.UpsertFromCloud(SyncRecordMapper.ToGbntPlot(el));
            count++;
        }
        return count;
    }

    public async Task<int> PushGbntPlotsAsync(CancellationToken ct = default)
    {
        IReadOnlyList<LsGbntPlot> dirty = _gbntPlots.GetDirty();
        if (dirty.Count == 0)
        {
            return 0;
        }

        var req = new
        {
            tableName = "qualabex_gbnt_plot",
            records = dirty.Select(p => new
            {
                syncId = p.SyncId,
                uuid = p.Uuid,
                name = p.Name,
                type = p.Type,
                savedata = p.SaveData,
                version = p.Version
            }).ToList()
        };

        if (await _api.PushSyncAsync(req, ct) is not JsonElement reply)
        {
            return 0;
        }

        // Each plot takes the sync id and version at its reply index.
        MarkPushed(reply, dirty, (p, syncId, version) => _gbntPlots.MarkSynced(p.Id, syncId, version));
        return dirty.Count;
    }

    public async Task<(int templates, int projects, int dynamicDraws, int gbntPlots, int channelDike, int aqueductBent,
        int savedata)> PullAllAsync(DateTimeOffset? since = null, CancellationToken ct = default)
    {
        // The pulls run one after another. Projects, which bring their section rows, come before
        // channel dikes and aqueduct bents so that those records resolve to local projects. An
        // exception from any step ends the rest.
        int templates = await PullTemplatesAsync(since, ct);
        int projects = await PullProjectsAsync(since, ct);
        int dynamicDraws = await PullDynamicDrawsAsync(since, ct);
        int gbntPlots = await PullGbntPlotsAsync(since, ct);
        int channelDike = await PullChannelDikeAsync(since, ct);
        int aqueductBent = await PullAqueductBentAsync(since, ct);
        int savedata = await PullSavedataAsync(since, ct);
        return (templates, projects, dynamicDraws, gbntPlots, channelDike, aqueductBent, savedata);
    }

    public async Task<(int templates, int projects, int dynamicDraws, int gbntPlots, int channelDike, int aqueductBent,
        int savedata)> PushAllAsync(CancellationToken ct = default)
    {
        // The skipped counter is reset only here; the channel dike and aqueduct bent pushes add to
        // it.
        LastPushSkippedUnsyncedProject = 0;
        int templates = await PushTemplatesAsync(ct);
        // Projects are pushed before channel dikes and aqueduct bents, so rows of a newly created
        // project can go out in the same run.
        int projects = await PushProjectsAsync(ct);
        int dynamicDraws = await PushDynamicDrawsAsync(ct);
        int gbntPlots = await PushGbntPlotsAsync(ct);
        int channelDike = await PushChannelDikeAsync(ct);
        int aqueductBent = await PushAqueductBentAsync(ct);
        int savedata = await PushSavedataAsync(ct);
        return (templates, projects, dynamicDraws, gbntPlots, channelDike, aqueductBent, savedata);
    }

    /// <summary>
    /// After a successful push each sent row takes its server syncId and version from the reply's
    /// records (in request order) and its dirty flag is cleared.
    /// </summary>
    private static void MarkPushed<T>(JsonElement reply, IReadOnlyList<T> sent, Action<T, int?, int?> mark)
    {
        // Relies on reply record i answering sent[i]. GetPushStamp reads that position, and its
        // nullable syncId and version are passed to mark as returned.
        for (int i = 0; i < sent.Count; i++)
        {
            var (syncId, version) = SyncRecordMapper.GetPushStamp(reply, i);
            mark(sent[i], syncId, version);
        }
    }

    /// <summary>
    /// A pull leaves a row with a pending local edit (dirty, for example kept or merged in the
    /// conflict dialog) as it is; the edit goes out with the next push.
    /// </summary>
    private static bool IsPendingLocally(List<int?> dirtySyncIds, int? syncId)
        => syncId != null && dirtySyncIds.Contains(syncId);

    /// <summary>
    /// Used by the REST fallback of PullProjectsAsync and by DetectProjectConflicts; DirtyFlag 0
    /// marks the mapped row as clean.
    /// </summary>
    private static LsProject MapProject(QualabexProjectDto dto) => new LsProject
    {
        SyncId = dto.Id,
        ProjectName = dto.ProjectName,
        VersionTag = dto.VersionTag,
        Type = dto.Type,
        Version = dto.Version,
        DirtyFlag = 0
    };

    /// <summary>比较本地 Dirty 模板与云端 Remote，返回冲突列表（本地 dirty + version 不一致）。</summary>
    public IReadOnlyList<(LsTemplate Local, LsTemplate Remote)> DetectTemplateConflicts(
        IReadOnlyList<QualabexTemplateDto> remote)
    {
        List<(LsTemplate, LsTemplate)> conflicts = new List<(LsTemplate, LsTemplate)>();
        foreach (QualabexTemplateDto dto in remote)
        {
            // A conflict needs a local row with the same sync id, a DirtyFlag of exactly 1 and a
            // different version. Example: local version 3 and dirty against remote 5 is a
            // conflict; against remote 3 it is not.
            LsTemplate? local = _templates.GetAll().FirstOrDefault(t => t.SyncId == dto.Id);
            if (local == null || local.DirtyFlag != 1 || local.Version == dto.Version)
            {
                continue;
            }
            // The remote copy is built from the DTO and not stored; nothing is written until
            // ResolveTemplateConflict runs.
            conflicts.Add((local, new LsTemplate
            {
                SyncId = dto.Id,
                Module = dto.Module,
                TemplateName = dto.ResolvedTemplateName,
                ParameterType = dto.ParameterType,
                ParameterJson = dto.ParameterJson,
                Version = dto.Version
            }));
        }
        return conflicts;
    }

    public void ResolveTemplateConflict(LsTemplate local, LsTemplate remote, SyncConflictResolution choice)
    {
        // A choice other than KeepRemote or Merge matches no case, so the local row is neither
        // changed nor saved.
        switch (choice)
        {
            case SyncConflictResolution.KeepRemote:
                // Only the name, the parameter JSON and the version come from remote; Module and
                // ParameterType keep their local values.
                local.TemplateName = remote.TemplateName;
                local.ParameterJson = remote.ParameterJson;
                local.Version = remote.Version;
                // A cleared flag makes the row clean, so later pulls no longer treat its sync id
                // as pending.
                local.DirtyFlag = 0;
                _templates.Update(local, false);
                break;
            case SyncConflictResolution.Merge:
                // 保留本地 dirty，但用 max(version) 避免已发生丢失
                local.Version = Math.Max(local.Version, remote.Version);
                // Staying dirty keeps the local content for the next push, now with the higher
                // version: local 3 and remote 5 push version 5.
                local.DirtyFlag = 1;
                _templates.Update(local, true);
                break;
        }
    }

    /// <summary>比较本地 Dirty 项目与云端 Remote，返回冲突列表。</summary>
    public IReadOnlyList<(LsProject Local, LsProject Remote)> DetectProjectConflicts(
        IReadOnlyList<QualabexProjectDto> remote)
    {
        List<(LsProject, LsProject)> conflicts = new List<(LsProject, LsProject)>();
        foreach (QualabexProjectDto dto in remote)
        {
            // Same test as for templates: the row must match by sync id, be dirty and differ in
            // version.
            LsProject? local = _projects.GetAll().FirstOrDefault(p => p.SyncId == dto.Id);
            if (local == null || local.DirtyFlag != 1 || local.Version == dto.Version)
            {
                continue;
            }
            conflicts.Add((local, MapProject(dto)));
        }
        return conflicts;
    }

    public void ResolveProjectConflict(LsProject local, LsProject remote, SyncConflictResolution choice)
    {
        switch (choice)
        {
            case SyncConflictResolution.KeepRemote:
                // KeepRemote copies every field that MapProject fills except the sync id, then
                // saves the row as clean.
                local.ProjectName = remote.ProjectName;
                local.VersionTag = remote.VersionTag;
                local.Type = remote.Type;
                local.Version = remote.Version;
                local.DirtyFlag = 0;
                _projects.Update(local);
                break;
            case SyncConflictResolution.Merge:
                // Same merge rule as templates: the higher version is kept, the flag stays dirty
                // and the content stays local.
                local.Version = Math.Max(local.Version, remote.Version);
                local.DirtyFlag = 1;
                _projects.Update(local);
                break;
        }
    }
}
