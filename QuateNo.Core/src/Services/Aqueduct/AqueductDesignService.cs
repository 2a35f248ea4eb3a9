/*
 * Builds anonymous parameter objects for aqueduct sections, bent sections, previews and TS sets.
 * The bent and preview builders also use a bent repository: the first upserts a bent record for
 * project 1, and the second counts that project's stored records. Either one falls back to 0 when
 * the repository throws.
 */
using System;

namespace QuateNo.Core.Services.Aqueduct
{
    public sealed class AqueductDesignService
    {
        /// <summary>
        /// Built when the field is initialized, so the database path is read once for each service
        /// instance.
        /// </summary>
        private readonly Repositories.AqueductBentRepository _bentRepo = new(Data.DatabaseInitializer.GetDatabasePath());

        public object BuildDrawParams(double span, double width, double height)
        {
            return new { span, width, height, entityType = "AqueductSection" };
        }

        public object BuildBentParams(double columnHeight, double footingWidth)
        {
            // 普通Bent状態も永続化（DB接続不可時はスキップ）
            long recordId = 0;
            try
            {
                recordId = _bentRepo.Upsert(new Models.LsAqueductBent
                {
                    ProjectId = 1,
                    Name = "Bent-1",
                    Type = "BentSection",
                    DataJson = FormattableString.Invariant($"{{\"columnHeight\":{columnHeight},\"footingWidth\":{footingWidth}}}")
                });
            }
            catch { /* DB接続不可時はスキップ */ }
            // recordId stays 0 when the upsert threw.
            return new { columnHeight, footingWidth, entityType = "BentSection", recordId };
        }

        public object BuildPreview(double span, double width, double height)
        {
            // プレビューに保存済みBent件数を反映
            int storedRecords = 0;
            try
            {
                storedRecords = _bentRepo.ListByProject(1).Count;
            }
            catch { /* DB接続不可時はスキップ */ }
            return new { status = "ok", preview = true, span, width, height, entityType = "AqueductSection", storedRecords };
        }

        public object BuildTsSet(string frameType = "A3")
        {
            return new { status = "ok", tsSet = true, frameType, entityType = "AbutmentCapping" };
        }
    }
}
