/*
 * Records one wielder of a weapon: the wielder's name, kill count, epitaph and top skill, saved
 * and loaded through Scribe.
 */
using Verse;

namespace RelicWeapons
{
    public class WielderRecord : IExposable
    {
        public string pawnName;
        public int kills;
        public string epitaph;
        public string topSkillDefName;
        public int topSkillLevel;

        /// <summary>
        /// Scribe needs this parameterless constructor to create the object while loading.
        /// </summary>
        public WielderRecord() { }

        public WielderRecord(string pawnName)
        {
            this.pawnName = pawnName;
            // The skill fields keep their type defaults, a null name and level 0, until they are
            // set.
            kills = 0;
            epitaph = null;
        }

        public void ExposeData()
        {
            Scribe_Values.Look(ref pawnName, "pawnName");
            Scribe_Values.Look(ref kills, "kills", 0);
            Scribe_Values.Look(ref epitaph, "epitaph");
            Scribe_Values.Look(ref topSkillDefName, "topSkillDefName");
            Scribe_Values.Look(ref topSkillLevel, "topSkillLevel", 0);
        }
    }
}
