/*
 * Caches the signed-in user's account migration tasks by task id and refetches them in the
 * background when a read finds that the refresh time has passed. Both read paths call
 * TryScheduleMigrationTaskUpdate, which fetches the list, stores each task and sets the next
 * refresh time from the task states. Reset clears the cache and the time so that the next read
 * refetches.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace BellaRia.Base
{
    /// <summary>
    /// Module that handles all user migration related actions.
    /// </summary>
    public class MigrationManager : BellaRiaModule
    {
        /// <summary>
        /// It is concurrent because the background fetch writes while callers enumerate, and
        /// entries leave only through Reset.
        /// </summary>
        private ConcurrentDictionary<string, AccountMigrationTask> _migrationTasks = new ConcurrentDictionary<string, AccountMigrationTask>();
        DateTime nextMigrationTaskUpdate = DateTime.MinValue;

        public MigrationManager(BellaRiaInterface cloud) : base(cloud)
        {
        }

        internal void Reset()
        {
            _migrationTasks.Clear();
            nextMigrationTaskUpdate = DateTime.MinValue;
        }

        public IEnumerable<AccountMigrationTask> MigrationTasks
        {
            get
            {
                // As an iterator, this check runs when enumeration starts, and it yields what is
                // cached at that moment, not the result of the refresh it may start.
                this.TryScheduleMigrationTaskUpdate();
                foreach(var kv in _migrationTasks)
                {
                    yield return kv.Value;
                }
            }
        }

        public AccountMigrationTask TryGetMigrationTask(string taskId)
        {
            // A concurrent dictionary throws on a null key, so a null id returns early.
            if (taskId is null) return null;
            this.TryScheduleMigrationTaskUpdate();
            _migrationTasks.TryGetValue(taskId, out var task);
            return task;
        }

        public void UpdateMigrationTasksInSeconds(float seconds)
        {
            this.nextMigrationTaskUpdate = DateTime.UtcNow.AddSeconds(seconds);
        }

        /// <summary>
        /// Forces the update of migration tasks, next time they're being accessed
        /// </summary>
        public void ForceMigrationTaskUpdate()
        {
            // A past time makes the next call start a fetch at once if a user is signed in, or
            // else on the first read after sign-in.
            UpdateMigrationTasksInSeconds(-1);
            TryScheduleMigrationTaskUpdate();
        }

        private void TryScheduleMigrationTaskUpdate()
        {
            // The time is left unchanged here, so a refresh that is due still runs on the first
            // read after sign-in.
            if (Cloud.Session.CurrentUser == null) return;
            if (DateTime.UtcNow > nextMigrationTaskUpdate)
            {
                // The time is set before the fetch so that reads made meanwhile don't start
                // another one, and it stays at five minutes if the fetch fails or no task is
                // active.
                nextMigrationTaskUpdate = DateTime.UtcNow.AddMinutes(5.0);
                _ = Task.Run(async () =>
                {
                    var result = await GetMigrations().ConfigureAwait(false);
                    if (result.IsOK)
                    {
                        TimeSpan? suggestTime = null;
                        foreach(AccountMigrationTask task in result.Entity)
                        {
                            _migrationTasks.AddOrUpdate(task.TaskId, task, (key, existing) =>
                            {
                                return task;
                            });
                            // The shortest interval wins in any order: Migrating then Pending
                            // keeps 5 s, because 5 s is not above 1 min.
                            switch(task.State)
                            {
                                case MigrationState.Migrating:
                                    suggestTime = TimeSpan.FromSeconds(5);
                                    break;
                                case MigrationState.Pending:
                                    if (!suggestTime.HasValue || suggestTime.Value > TimeSpan.FromMinutes(1))
                                    {
                                        suggestTime = TimeSpan.FromMinutes(1);
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }

                        if (suggestTime.HasValue)
                        {
                            nextMigrationTaskUpdate = DateTime.UtcNow.Add(suggestTime.Value);
                        }
                    }
                });
            }
        }

        public Task<CloudResult<AccountMigrationTask>> GetMigration(string migrationId)
        {
            return this.Api.GET<AccountMigrationTask>($"users/{this.CurrentUserID}/migrations/{migrationId}");
        }

        public Task<CloudResult<List<AccountMigrationTask>>> GetMigrations()
        {
            
            return this.Api.GET<List<AccountMigrationTask>>($"users/{this.CurrentUserID}/migrations");
        }

        public Task<CloudResult<List<AccountMigrationTask>>> CreateMigrationTask(MigrationInitialization init, bool migrateFavorites, bool overwriteFavorites)
        {
            string parameters = "";
            // overwriteFavorites is only sent together with migrateFavorites, so (true, true)
            // gives ?migrateFavorites=true&overwriteFavorites=true and (false, true) gives no
            // query.
            if (migrateFavorites)
            {
                parameters = "?migrateFavorites=true";
                if (overwriteFavorites)
                {
                    parameters += "&overwriteFavorites=true";
                }
            }
            return this.Api.POST<List<AccountMigrationTask>>($"users/{this.CurrentUserID}/migrations{parameters}", init);
        }
    }
}
