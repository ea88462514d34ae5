/*
 * Stores workflow process definitions in a repository and answers lookups of them. Each definition
 * is a guid with several versions, and a version can be flagged as the one in use. Lookups by guid
 * and version go through a named cache keyed by tenant, guid and version, while lookups by name,
 * code, id or message topic go straight to the repository. Writes go through Insert or Update,
 * which empty that cache and schedule a timer start when the process starts on a timer. Update
 * also reads the XML back through a storage and hands it to an in-memory helper once the unit of
 * work commits. Deletes clear the cache and unschedule the process's timer start.
 */
using System.Xml;
using Abp.Domain.Repositories;
using Abp.Domain.Uow;
using Abp.Runtime.Caching;
using Abp.Threading;
using Bpm.Workflow.Dto;
using Bpm.Workflow.Engine.Common;
using Bpm.Workflow.Engine.Entity;
using Bpm.Workflow.Engine.Utility;

namespace Bpm.Workflow.Engine.Business.Manager
{
    /// <summary>
    /// Stores process definitions and their versions; looked-up rows are kept in the
    /// "ProcessEntityCache".
    /// </summary>
    public class ProcessManager : BpmDomainServiceBase
    {
        public const string ProcessEntityCacheName = "ProcessEntityCache";

        private readonly IRepository<Process, long> _processRepository;
        private readonly ICacheManager _cacheManager;
        private readonly TimerProcessJobManager _timerProcessJobManager;

        public ProcessManager(IRepository<Process, long> processRepository, ICacheManager cacheManager, TimerProcessJobManager timerProcessJobManager)
        {
            _processRepository = processRepository;
            _cacheManager = cacheManager;
            _timerProcessJobManager = timerProcessJobManager;
        }

        /// <summary>
        /// Resolved from the cache manager on every access. All entries live under one name, so
        /// each Clear drops the cached rows of every tenant and process at once.
        /// </summary>
        private ICache ProcessCache => _cacheManager.GetCache(ProcessEntityCacheName);

        /// <summary>
        /// A version of the process; without a version, the one in use, else the latest.
        /// </summary>
        public Process GetByVersion(string processGuid, string version, bool throwIfNotFound)
        {
            // The key is tenant, guid and version joined by '@'. Tenant 1, guid abc and version 2
            // give "1@abc@2". A null version or tenant shows as empty text, so tenant 1 asking for
            // the version in use gets "1@abc@".
            var key = $"{CurrentUnitOfWork.GetTenantId()}@{processGuid}@{version}";
            var entity = ProcessCache.GetOrDefault(key) as Process;
            // Only rows that were found are cached, so a missing version is queried again on every
            // call.
            if (entity == null)
            {
                entity = PickVersion(_processRepository.GetAll().Where(p => p.ProcessGuid == processGuid), version);
                if (entity != null) ProcessCache.Set(key, entity);
            }
            if (entity == null && throwIfNotFound)
            {
                throw new WorkflowException($"Process {processGuid} version {version ?? "(in use)"} was not found.");
            }
            return entity;
        }

        private static Process PickVersion(IQueryable<Process> versions, string version)
        {
            // With a version, the first row that matches it exactly wins. Without one, in-use rows
            // sort first and the highest Id breaks ties. Rows Id 3 and 5 not in use and Id 4 in
            // use give Id 4. With none in use, Id 5 is returned.
            if (version != null) return versions.FirstOrDefault(p => p.Version == version);
            return versions.OrderByDescending(p => p.IsUsing).ThenByDescending(p => p.Id).FirstOrDefault();
        }

        /// <summary>
        /// Name and code lookups skip the cache and always query the repository.
        /// </summary>
        public Process GetByName(string processName, string version)
        {
            return PickVersion(_processRepository.GetAll().Where(p => p.ProcessName == processName), version);
        }

        public Process GetByCode(string processCode, string version = null)
        {
            return PickVersion(_processRepository.GetAll().Where(p => p.ProcessCode == processCode), version);
        }

        public Process GetVersionUsing(string processGuid)
        {
            return GetByVersion(processGuid, null, false);
        }

        public Process GetById(long id)
        {
            // Returns null when no row has this Id.
            return _processRepository.FirstOrDefault(id);
        }

        /// <summary>
        /// The tenant's process that starts on this message topic.
        /// </summary>
        public Process GetByMessage(string messageTopic, int? tenantId)
        {
            // The MayHaveTenant filter is off inside this block, so the tenant comes from the
            // argument rather than the session; the filter comes back when the block ends. Among
            // the matches, the version in use wins, then the newest.
            using (CurrentUnitOfWork.DisableFilter(AbpDataFilters.MayHaveTenant))
            {
                return _processRepository.GetAll()
                    .Where(p => p.TenantId == tenantId && p.StartType == ProcessStartType.Message && p.StartExpression == messageTopic)
                    .OrderByDescending(p => p.IsUsing).ThenByDescending(p => p.Id)
                    .FirstOrDefault();
            }
        }

        public ProcessFile GetProcessFileById(long id, IXPDLStorage storage)
        {
            // Unlike GetProcessFile, the XML here comes from the storage read, not from the
            // XmlContent column.
            var entity = GetById(id) ?? throw new WorkflowException($"Process {id} was not found.");
            return ToProcessFile(entity, storage.Read(entity).OuterXml);
        }

        public ProcessFile GetProcessFile(string processGuid, string version)
        {
            var entity = GetByVersion(processGuid, version, true);
            // GetByVersion throws when the version is missing, so entity is never null here. The
            // XML is the stored column.
            return ToProcessFile(entity, entity.XmlContent);
        }

        private static ProcessFile ToProcessFile(Process entity, string xmlContent)
        {
            return new ProcessFile
            {
                ProcessGuid = entity.ProcessGuid,
                Version = entity.Version,
                ProcessName = entity.ProcessName,
                ProcessCode = entity.ProcessCode,
                XmlContent = xmlContent
            };
        }

        public IQueryable<Process> GetAll()
        {
            return _processRepository.GetAll();
        }

        /// <summary>
        /// All versions without their XML.
        /// </summary>
        public IList<Process> GetListSimple()
        {
            // The projection leaves XmlContent out of the query, so it stays null on every
            // returned object. Rows come back in Id order.
            return _processRepository.GetAll().OrderBy(p => p.Id).Select(p => new Process
            {
                Id = p.Id,
                TenantId = p.TenantId,
                ProcessGuid = p.ProcessGuid,
                Version = p.Version,
                ProcessName = p.ProcessName,
                ProcessCode = p.ProcessCode,
                IsUsing = p.IsUsing,
                StartType = p.StartType,
                StartExpression = p.StartExpression,
                EndType = p.EndType,
                EndExpression = p.EndExpression,
                CreationTime = p.CreationTime
            }).ToList();
        }

        /// <summary>
        /// Saves the XML and the start and end settings of an existing version.
        /// </summary>
        public Task SaveProcessFile(ProcessDto entity)
        {
            // The object from GetByVersion may be the cached instance, so the row is loaded again
            // by Id through the repository and changed there. GetByVersion still throws if the
            // version is missing.
            var process = _processRepository.Get(GetByVersion(entity.ProcessGuid, entity.Version, true).Id);
            process.XmlContent = entity.XmlContent;
            process.StartType = (ProcessStartType)entity.StartType;
            process.StartExpression = entity.StartExpression;
            process.EndType = (ProcessStartType)entity.EndType;
            process.EndExpression = entity.EndExpression;
            // Going through Update instead of the repository is what empties the cache, refreshes
            // the XML caches and reschedules a timer start.
            Update(process);
            return Task.CompletedTask;
        }

        public void SaveProcessFilePool(ProcessFilePool entity)
        {
            // Files are saved one at a time through Update, so a missing version throws partway
            // through the list.
            foreach (var file in entity.ProcessFileList)
            {
                var process = _processRepository.Get(GetByVersion(file.ProcessGuid, file.Version, true).Id);
                process.XmlContent = file.XmlContent;
                Update(process);
            }
        }

        public long Insert(Process entity)
        {
            var id = _processRepository.InsertAndGetId(entity);
            // Cleared because the new row may change which version a cached lookup without a
            // version should return.
            ProcessCache.Clear();
            ScheduleTimerStart(entity);
            return id;
        }

        /// <summary>
        /// Creates a process version; the first version of a process is the one in use. With a
        /// storage, the definition read back through it is cached.
        /// </summary>
        public long CreateProcess(ProcessDto entity, IXPDLStorage storage = null)
        {
            if (string.IsNullOrEmpty(entity.ProcessGuid))
            {
                // The caller saves the file under the guid of the DTO, as ImportProcess does.
                entity.ProcessGuid = Guid.NewGuid().ToString("N");
            }
            // The DTO's tenant wins, and a null one falls back to the current unit of work's
            // tenant. A null version becomes "1".
            var process = new Process
            {
                TenantId = entity.TenantId ?? CurrentUnitOfWork.GetTenantId(),
                ProcessGuid = entity.ProcessGuid,
                Version = entity.Version ?? "1",
                ProcessName = entity.ProcessName,
                ProcessCode = entity.ProcessCode,
                XmlContent = entity.XmlContent,
                StartType = (ProcessStartType)entity.StartType,
                StartExpression = entity.StartExpression,
                EndType = (ProcessStartType)entity.EndType,
                EndExpression = entity.EndExpression
            };
            // Checked before Insert, so only the first version stored under a guid is marked in
            // use; later versions are stored not in use.
            process.IsUsing = !_processRepository.GetAll().Any(p => p.ProcessGuid == process.ProcessGuid);
            var id = Insert(process);
            if (storage != null)
            {
                CacheOnCommit(process, storage);
            }
            return id;
        }

        /// <summary>
        /// Copies a version as a new version, which becomes the one in use.
        /// </summary>
        public long Upgrade(string processGuid, string version, string newVersion)
        {
            // Loaded through the repository so the copy is taken from a tracked row. Throws if the
            // source version is missing.
            var original = _processRepository.Get(GetByVersion(processGuid, version, true).Id);
            // Every in-use version of the guid is cleared, the source included. After the insert,
            // the new version is the only one of this guid marked in use. These tracked changes
            // are written when the unit of work saves.
            foreach (var used in _processRepository.GetAll().Where(p => p.ProcessGuid == processGuid && p.IsUsing).ToList())
            {
                used.IsUsing = false;
            }
            var upgraded = new Process
            {
                TenantId = original.TenantId,
                ProcessGuid = original.ProcessGuid,
                Version = newVersion,
                ProcessName = original.ProcessName,
                ProcessCode = original.ProcessCode,
                XmlContent = original.XmlContent,
                StartType = original.StartType,
                StartExpression = original.StartExpression,
                EndType = original.EndType,
                EndExpression = original.EndExpression,
                IsUsing = true
            };
            // Insert clears the cache, so the next lookup without a version finds the new row. It
            // also schedules the new row's timer start if it has one.
            return Insert(upgraded);
        }

        public void Update(Process entity)
        {
            _processRepository.Update(entity);
            CurrentUnitOfWork.SaveChanges();
            ProcessCache.Clear();
            // The XML caches are refreshed only when there is XML text; a blank one leaves them as
            // they were.
            if (!string.IsNullOrWhiteSpace(entity.XmlContent))
            {
                // A storage is made by the factory on each save rather than passed in by the
                // caller.
                CacheOnCommit(entity, Storage.XPDLStorageFactory.CreateXPDLStorage());
            }
            // Runs on every update, so a timer-start process is scheduled again after each save.
            // Nothing here unschedules a process that no longer starts on a timer.
            ScheduleTimerStart(entity);
        }

        /// <summary>
        /// The saved version is read where it is saved, so a definition that cannot be read fails
        /// the save; the caches take it once its unit of work has committed, and a save that fails
        /// leaves the committed definition in them.
        /// </summary>
        private void CacheOnCommit(Process entity, IXPDLStorage storage)
        {
            var xmlDocument = storage.Read(entity);
            // Disposed fires whether the unit of work committed or failed, so the looked-up rows
            // are dropped either way. Completed fires only after a commit, so the helper receives
            // the new XML then. Each call adds another pair of handlers to the same unit of work.
            CurrentUnitOfWork.Disposed += (sender, args) =>
            {
                ProcessCache.Clear();
            };
            CurrentUnitOfWork.Completed += (sender, args) =>
            {
                MemoryCachedHelper.TryUpdate(entity.ProcessGuid, entity.Version, xmlDocument);
            };
        }

        public void DeleteProcess(string processGuid, string version, IXPDLStorage storage)
        {
            // Removes one version, but the unschedule call gets only the tenant and guid, not the
            // version, even if other versions remain.
            var entity = GetByVersion(processGuid, version, true);
            _processRepository.Delete(entity.Id);
            ProcessCache.Clear();
            AsyncHelper.RunSync(() => _timerProcessJobManager.UnScheduleStartTask(entity.TenantId, processGuid));
        }

        public void Delete(string processGuid)
        {
            // Loaded before deleting so the first row's tenant is still known for unscheduling.
            // With no rows, nothing is deleted or unscheduled.
            var versions = _processRepository.GetAll().Where(p => p.ProcessGuid == processGuid).ToList();
            foreach (var entity in versions)
            {
                _processRepository.Delete(entity);
            }
            ProcessCache.Clear();
            if (versions.Count > 0)
            {
                AsyncHelper.RunSync(() => _timerProcessJobManager.UnScheduleStartTask(versions[0].TenantId, processGuid));
            }
        }

        /// <summary>
        /// Reads the version afresh; the looked-up rows are dropped, so that they show it too.
        /// </summary>
        public XmlDocument GetProcessXmlDocument(string processGuid, string version, IXPDLStorage storage)
        {
            // Clearing first makes GetByVersion query the repository instead of reusing a cached
            // row.
            ProcessCache.Clear();
            return storage.Read(GetByVersion(processGuid, version, true));
        }

        /// <summary>
        /// A process with a timer start gets its start scheduled.
        /// </summary>
        private void ScheduleTimerStart(Process entity)
        {
            // Only a timer start with a non-blank expression is scheduled. RunSync blocks until
            // scheduling finishes, so a scheduling failure surfaces in the caller's save.
            if (entity.StartType == ProcessStartType.Timer && !string.IsNullOrWhiteSpace(entity.StartExpression))
            {
                AsyncHelper.RunSync(() => _timerProcessJobManager.ScheduleStartTask(entity.TenantId, entity.ProcessGuid, entity.Version, entity.StartExpression, null, null));
            }
        }
    }
}
