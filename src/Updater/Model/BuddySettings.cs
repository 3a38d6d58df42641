using System;
using System.Collections.Generic;

namespace com.talnelin.MotorBuddy.Model
{
    public class BuddySettings
    {
        private List<BuddyModelDef> m_modelDefinitions = new List<BuddyModelDef>();

        // A copy, so that callers may add definitions while they go through it.
        public List<BuddyModelDef> BuddyModelDefinitions
        {
            get { return new List<BuddyModelDef>(m_modelDefinitions); }
        }

        public BuddyModelDef GetBuddyModelDef(string vid, string pid)
        {
            // Gives the definition matching both ids exactly and case-sensitively, or null when
            // none does.
            return m_modelDefinitions.Find(def => def.VendorId.Equals(vid) && def.ProductId.Equals(pid));
        }

        // Replaces the definition of the same device, if there is one.
        public void AddBuddyModelDefinition(BuddyModelDef def)
        {
            // When no earlier definition exists, Remove gets null and removes nothing, so at most
            // one definition per vid and pid remains.
            m_modelDefinitions.Remove(this.GetBuddyModelDef(def.VendorId, def.ProductId));
            m_modelDefinitions.Add(def);
        }
    }
}
