/*
 * Raises a rumour about a colony's most-killed weapon, and sometimes sends a raid after it. The
 * incident can fire only when some player home map holds a weapon with at least 25 kills, counting
 * both loose things on the map and the primary weapons of free colonists; this cut-off is fixed
 * here and is not read from the settings. Execution picks the weapon with the most kills, looking
 * first at the target map and then at the other home maps. About 60% of the time it sends only a
 * neutral letter. Otherwise it sends a threat letter, sets RelicHunterInjector.ShouldInject and
 * queues a forced enemy raid, so the hunter postfix can add a melee hunter to the next pawn group
 * that is generated.
 */
using RimWorld;
using UnityEngine;
using Verse;

namespace RelicWeapons
{
    // ---- Incident Worker ----

    public class IncidentWorker_RelicRumor : IncidentWorker
    {
        protected override bool CanFireNowSub(IncidentParms parms)
        {
            // Every map is checked, not only parms.target, which matches the fallback search in
            // TryExecuteWorker.
            foreach (Map map in Find.Maps)
            {
                if (map.IsPlayerHome && HasQualifyingRelic(map))
                {
                    return true;
                }
            }
            return false;
        }

        protected override bool TryExecuteWorker(IncidentParms parms)
        {
            Map map = parms.target as Map;
            if (map == null) return false;

            CompRelicWeapon bestComp = FindBestRelic(map);
            // If the target map has no qualifying weapon, the first home map that has one is used
            // instead.
            if (bestComp == null)
            {
                foreach (Map m in Find.Maps)
                {
                    if (m.IsPlayerHome)
                    {
                        bestComp = FindBestRelic(m);
                        // The map is switched as well, so the queued raid goes to the map that
                        // actually holds the weapon.
                        if (bestComp != null) { map = m; break; }
                    }
                }
            }

            if (bestComp == null) return false;

            // Weapons without a RelicName are referred to by the weapon's capitalised label.
            string reference = bestComp.RelicName ?? bestComp.parent.LabelCap;

            // Rand.Value lies in [0,1), so values below 0.6 give the harmless letter about 60% of
            // the time.
            if (Rand.Value < 0.6f)
            {
                // Good news — cosmetic rumor
                Find.LetterStack.ReceiveLetter(
                    "Relic Rumor",
                    "A traveler was spotted in the region asking unusual questions — specifically about a weapon matching the description of " + reference + ". Word of your relic is spreading.",
                    LetterDefOf.NeutralEvent,
                    new LookTargets(bestComp.parent));
            }
            else
            {
                // Bad news — mob inbound
                Find.LetterStack.ReceiveLetter(
                    "Armed Strangers",
                    "Armed individuals have been spotted moving toward your colony. They appear to be searching for something specific — perhaps " + reference + ".",
                    LetterDefOf.ThreatSmall,
                    new LookTargets(bestComp.parent));

                IncidentParms mobParms = StorytellerUtility.DefaultParmsNow(
                    IncidentCategoryDefOf.ThreatBig, map);
                // Keeps raid strength between 800 and 2000 points: a default of 500 becomes 800,
                // and 3000 becomes 2000.
                mobParms.points = Mathf.Clamp(mobParms.points, 800f, 2000f);
                mobParms.forced = true;

                // The flag is read by the next PawnGroupMaker.GeneratePawns postfix, so it must be
                // set before that raid generates its pawns.
                RelicHunterInjector.ShouldInject = true;

                FiringIncident firingIncident = new FiringIncident(
                    IncidentDefOf.RaidEnemy, null, mobParms);
                // The raid fires 500 ticks after the current game tick.
                Find.Storyteller.incidentQueue.Add(
                    new QueuedIncident(firingIncident, Find.TickManager.TicksGame + 500, 0));
            }

            return true;
        }

        // ---- Helpers ----

        private static bool HasQualifyingRelic(Map map)
        {
            foreach (Thing thing in map.listerThings.AllThings)
            {
                ThingWithComps twc = thing as ThingWithComps;
                if (twc == null) continue;
                CompRelicWeapon comp = twc.GetComp<CompRelicWeapon>();
                if (comp != null && comp.KillCount >= 25)
                {
                    return true;
                }
            }

            // Equipped primary weapons of free colonists are checked in a separate pass.
            foreach (Pawn pawn in map.mapPawns.FreeColonists)
            {
                int? kills = pawn.equipment?.Primary?.GetComp<CompRelicWeapon>()?.KillCount;
                // kills is null when any link in the chain is missing, and a lifted comparison of
                // null with 25 is false.
                if (kills >= 25)
                {
                    return true;
                }
            }

            return false;
        }

        private static CompRelicWeapon FindBestRelic(Map map)
        {
            CompRelicWeapon best = null;

            foreach (Thing thing in map.listerThings.AllThings)
            {
                ThingWithComps twc = thing as ThingWithComps;
                if (twc == null) continue;
                CompRelicWeapon comp = twc.GetComp<CompRelicWeapon>();
                if (comp == null || comp.KillCount < 25) continue;
                // The comparison is strict, so on a tie the first weapon found is kept.
                if (best == null || comp.KillCount > best.KillCount) best = comp;
            }

            foreach (Pawn pawn in map.mapPawns.FreeColonists)
            {
                CompRelicWeapon comp = pawn.equipment?.Primary?.GetComp<CompRelicWeapon>();
                if (comp == null || comp.KillCount < 25) continue;
                if (best == null || comp.KillCount > best.KillCount) best = comp;
            }

            return best;
        }
    }
}
