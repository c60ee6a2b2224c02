/*
 * Keeps a list of NmsEntity objects and runs lifecycle calls and queries across them in the order
 * they were added. Initialize, Start and Stop log each entity through Logger before calling it, so
 * Logger must be set first. The status, alarm and dump methods gather per-entity values into new
 * collections for callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DRAVEVIA.CIU.Logging;
using Newtonsoft.Json;
using System.Dynamic;

namespace DRAVEVIA.CIU.NmsContexts
{
    class NmsEntityManager
    {
        /// <summary>
        /// Duplicates are not rejected, so the lookups below return the first match.
        /// </summary>
        private readonly List<NmsEntity> m_Entities = new List<NmsEntity>();

        public Xlogger Logger { get; set; }

        public void AddEntity(NmsEntity entity)
        {
            m_Entities.Add(entity);
        }

        public NmsEntity GetEntityById(string id)
        {
            foreach (NmsEntity nmsEntity in m_Entities)
            {
                // Ordinal, case-sensitive comparison; a null id matches an entity whose Id is
                // null.
                if (string.Equals(nmsEntity.Id, id))
                    return nmsEntity;
            }
            // No entity matched, so callers must handle null.
            return null;
        }

        public NmsEntity GetEntityByForceIndex(int forceIndex)
        {
            foreach (NmsEntity nmsEntity in m_Entities)
            {
                if (nmsEntity.ForceIndex == forceIndex)
                    return nmsEntity;
            }
            return null;
        }

        public void Initialize()
        {
            foreach (NmsEntity nmsEntity in m_Entities)
            {
                Logger.Info("Initialize nms entity of " + nmsEntity.Id + " ...");
                nmsEntity.Initialize();
            }
        }

        public void Start()
        {
            foreach (NmsEntity nmsEntity in m_Entities)
            {
                Logger.Info("Start nms entity of " + nmsEntity.Id + " ...");
                nmsEntity.Start();
            }
        }

        public void Stop()
        {
            foreach (NmsEntity nmsEntity in m_Entities)
            {
                Logger.Info("Stop nms entity of " + nmsEntity.Id + " ...");
                nmsEntity.Stop();
            }
        }

        public List<string> GetNmsStatus()
        {
            List<string> result = new List<string>();
            foreach (NmsEntity nmsEntity in m_Entities)
            {
                string status = nmsEntity.NmsStatus;
                // Null or empty statuses are skipped, so the list can be shorter than the entity
                // count.
                if (!string.IsNullOrEmpty(status))
                    result.Add(status);
            }
            return result;
        }

        public Dictionary<int, byte> GetNmsAlarms()
        {
            Dictionary<int, byte> result = new Dictionary<int, byte>();
            foreach (NmsEntity nmsEntity in m_Entities)
            {
                // When entities share an Index, the later one's alarm byte wins: indexes 1 and 1
                // with alarms 4 then 7 give {1: 7}.
                if (result.ContainsKey(nmsEntity.Index))
                    result[nmsEntity.Index] = nmsEntity.NmsAlarms;
                else
                    result.Add(nmsEntity.Index, nmsEntity.NmsAlarms);
            }
            return result;
        }

        public object Dumpsys()
        {
            List<object> objs = new List<object>();
            foreach (NmsEntity nmsEntity in m_Entities)
            {
                // ExpandoObject builds one record per entity with Id, Thread and Alarms members.
                dynamic thread = new ExpandoObject();
                thread.Id = nmsEntity.Id;
                thread.Thread = nmsEntity.ThreadHeartBeat;
                thread.Alarms = nmsEntity.NmsAlarms;
                objs.Add(thread);
            }
            return objs;
        }
    }
}
