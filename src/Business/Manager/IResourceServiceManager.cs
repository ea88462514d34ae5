/*
 * Declares a domain service that reads dynamic resource records, as a list or the first in
 * descending order, and inserts, updates and deletes them, each call taking one
 * ManageResourceJobArgs; ABP registers implementations as transient.
 */
using System.Collections.Generic;
using Abp.Dependency;
using Abp.Domain.Services;
using Bpm.Resource;
using Bpm.Workflow.Engine.Scheduler;

using static Dapper.SqlMapper;

namespace Bpm.Workflow.Engine.Business.Manager;
public interface IResourceServiceManager : IDomainService, ITransientDependency {
    List<DynamicEntity> ReadResource(ManageResourceJobArgs args);

    DynamicEntity ReadResourceDescendingFirstOrDefault(ManageResourceJobArgs args);

    long? InsertResource(ManageResourceJobArgs args);

    ArrayInsertResult InsertResources(ManageResourceJobArgs args);

    long UpdateResource(ManageResourceJobArgs args);

    long DeleteResource(ManageResourceJobArgs args);
}
