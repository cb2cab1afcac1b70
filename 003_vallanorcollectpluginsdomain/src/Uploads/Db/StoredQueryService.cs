/*
 * Picks a stored-query repository from the database entry's provider and dispatches a query by
 * modelId. It then writes the returned breakpoints and record counts back into the caller's
 * BreakPoint object. The caller keeps that BreakPoint between calls, so each paged query resumes
 * where the last one ended.
 */
using System;
using System.Collections.Generic;
using vallanor.collect.plugins.domain.Common;

namespace vallanor.collect.plugins.domain.Uploads.Db {
	public class StoredQueryService : IStoredQueryService {
		/// <summary>
		/// 获取数据库查询操作接口
		/// </summary>
		/// <param name="databaseKey">数据库键值</param>
		/// <returns>数据接口操作</returns>
		public static IStoredQueryRepository GetStoredQueryRepository(string databaseKey) {
			var dbInfo = GlobalEnvironment.Dbs[databaseKey];
			if (dbInfo == null || string.IsNullOrEmpty(dbInfo.ConnectionString) || !Enum.TryParse(dbInfo.DbProvider, out core.Persistence.DbProvider dbProvider)) {
				return null;
			}
			switch (dbProvider) {
				case core.Persistence.DbProvider.SqlServer:
					return new SqlServerStoredQueryRepository(dbInfo.ConnectionString);
				default:
					// Any parsed provider other than SqlServer ends here with an exception rather
					// than a null return.
					throw new NotSupportedException("SqlServer");
			}
		}

		/// <summary>
		/// 查询数据并更新断点
		/// </summary>
		public DataPackage Query(string scriptName, string databaseKey, int modelId, int limitSize, BreakPoint breakPoint) {
			var retrieveContentRepository = GetStoredQueryRepository(databaseKey);
			if (retrieveContentRepository == null || breakPoint == null) {
				return null;
			}

			DataPackage dataPackage;
			// modelId 1 uses the full read, 2 the one-breakpoint read and 3 the two-breakpoint
			// read; any other value throws.
			if (modelId == 1) {
				dataPackage = retrieveContentRepository.Query(scriptName);
			} else if (modelId == 2) {
				var startBreakPoint = breakPoint[BreakPoint.BreakPointForMaster];
				dataPackage = retrieveContentRepository.Query(scriptName, limitSize, startBreakPoint);
				breakPoint[BreakPoint.BreakPointForMaster] = dataPackage.BreakPointForMaster;
			} else if (modelId == 3) {
				var startBreakPoint = breakPoint[BreakPoint.BreakPointForMaster];
				var startBreakPointDel = breakPoint[BreakPoint.BreakPointForDelete];
				dataPackage = retrieveContentRepository.Query(scriptName, limitSize, startBreakPoint, startBreakPointDel);
				breakPoint[BreakPoint.BreakPointForMaster] = dataPackage.BreakPointForMaster;
				breakPoint[BreakPoint.BreakPointForDelete] = dataPackage.BreakPointForDelete;
			} else {
				throw new NotSupportedException("无法识别的脚本模型");
			}
			// TotalRecords is only replaced when the package reports a positive total, so a page
			// without one keeps the earlier figure.
			if (dataPackage != null && dataPackage.TotalCount > 0) {
				breakPoint.TotalRecords = dataPackage.TotalCount;
			}
			var datacount = dataPackage == null ? 0 : dataPackage.Count;
			// Full reads set the uploaded count outright, while paged reads add to it; e.g. pages
			// of 100 and 40 leave 140.
			if (modelId == 1) {
				breakPoint.UploadedRecords = datacount;
			} else {
				breakPoint.UploadedRecords += datacount;
			}
			return dataPackage;
		}

		/// <summary>
		/// 上传测试数据
		/// </summary>
		public IList<object> UploadTestData(string databaseKey, string sql) {
			return GetStoredQueryRepository(databaseKey).UploadTestData(sql);
		}
	}
}
