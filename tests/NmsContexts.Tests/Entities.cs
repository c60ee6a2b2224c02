using System.Reflection;

namespace DRAVEVIA.CIU.NmsContexts.Tests
{
    /// <summary>
    /// Reaches the entities that an NmsContext built, and polls one as its thread does.
    /// </summary>
    static class Entities
    {
        private const BindingFlags NonPublic = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// kind is Camera, Switch, Computer or Ups.
        /// </summary>
        public static NmsEntity Get(NmsContext context, string kind, string id)
        {
            var manager = (NmsEntityManager)typeof(NmsContext).GetField("m_" + kind + "Manager", NonPublic).GetValue(context);
            return manager.GetEntityById(id);
        }

        public static void Poll(NmsEntity entity)
        {
            entity.GetType().GetMethod("UpdateStatus", NonPublic).Invoke(entity, null);
        }

        public static void SetAlarms(NmsEntity entity, byte alarms)
        {
            typeof(NmsEntity).GetProperty("NmsAlarms").SetValue(entity, alarms);
        }
    }
}
