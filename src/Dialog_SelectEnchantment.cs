/*
 * Modal window at a rune forge where the player picks an enchantment for one weapon, pays silver
 * from the forge's map and inscribes it, or removes or lifts the current one. DoWindowContents
 * draws a header and then three regions each frame: a scrolling list that filters runes by the
 * weapon's melee or ranged type, a detail panel for the selected rune, and the action buttons. The
 * selected field is the state these regions share: the list sets it, and the detail panel and
 * buttons read it. Every action first strips the old rune's effects from the wielder while the
 * component still holds that def, then changes the component and closes the window.
 */
using System.Linq;
using RimWorld;
using UnityEngine;
using Verse;

namespace RelicWeapons;

public class Dialog_SelectEnchantment : Window
{
    private static readonly Color ColorCommon    = Color.white;
    /// <summary>
    /// Label colours per rarity tier, with separate colours for cursed runes and for rows blocked
    /// by a conflict.
    /// </summary>
    private static readonly Color ColorUncommon  = new(0.40f, 1.00f, 0.40f);
    private static readonly Color ColorRare      = new(0.40f, 0.70f, 1.00f);
    private static readonly Color ColorEpic      = new(1.00f, 0.45f, 0.20f);
    private static readonly Color ColorLegendary = new(1.00f, 0.75f, 0.20f);
    private static readonly Color ColorMythical  = new(0.85f, 0.25f, 1.00f);
    private static readonly Color ColorCursed    = new(0.75f, 0.20f, 0.75f);
    private static readonly Color ColorConflict  = new(0.4f, 0.4f, 0.4f);

    /// <summary>
    /// The forge supplies the map whose silver is counted and spent; the wielder may be null, and
    /// in that case only the component changes.
    /// </summary>
    private readonly Building_RuneForge forge;
    private readonly CompRelicWeapon comp;
    private readonly Pawn wielder;
    private readonly ThingWithComps weapon;

    private EnchantmentDef selected;
    private Vector2 listScroll = Vector2.zero;

    public Dialog_SelectEnchantment(ThingWithComps weapon, Pawn wielder, Building_RuneForge forge)
    {
        this.weapon  = weapon;
        this.wielder = wielder;
        this.forge   = forge;
        comp         = weapon.GetComp<CompRelicWeapon>();
        // The current enchantment starts out selected, so the detail panel opens showing it.
        selected     = comp?.Enchantment;

        doCloseButton    = true;
        doCloseX         = true;
        // The game stays paused while the dialog is open.
        forcePause       = true;
        absorbInputAroundWindow = true;
    }

    public override Vector2 InitialSize => new(640f, 520f);

    public override void DoWindowContents(Rect inRect)
    {
        Text.Font = GameFont.Medium;
        Widgets.Label(new Rect(0, 0, inRect.width, 36f), "Runic Inscription");
        Text.Font = GameFont.Small;

        string enchLabel = comp?.Enchantment != null ? $" — current: {comp.Enchantment.LabelCap}" : " — no enchantment";
        Widgets.Label(new Rect(0, 40f, inRect.width, 24f), weapon.LabelShortCap + enchLabel);

        const float topOffset     = 72f;
        // Reserves 72 px for the title and weapon line and 50 px for the button row; the panels
        // fill what is left.
        float       bottomHeight  = inRect.height - topOffset - 50f;

        const float listWidth = 230f;
        // The detail panel starts 12 px right of the 230 px list, at x = 242, and takes the
        // remaining width.
        const float detailX   = listWidth + 12f;
        float       detailWidth = inRect.width - detailX;

        DrawList(new Rect(0, topOffset, listWidth, bottomHeight));
        DrawDetail(new Rect(detailX, topOffset, detailWidth, bottomHeight));
        DrawButtons(new Rect(0, inRect.height - 40f, inRect.width, 40f));
    }

    private void DrawList(Rect rect)
    {
        Widgets.DrawMenuSection(rect);
        bool weaponIsMelee = weapon.def.IsMeleeWeapon;
        // Any runes always qualify, Melee runes only for melee weapons, Ranged runes only
        // for non-melee weapons; the list is sorted by rarity value and then label.
        var defs = DefDatabase<EnchantmentDef>.AllDefs
            .Where(e => e.weaponType == WeaponTypeFilter.Any
                     || (weaponIsMelee  && e.weaponType == WeaponTypeFilter.Melee)
                     || (!weaponIsMelee && e.weaponType == WeaponTypeFilter.Ranged))
            .OrderBy(e => e.rarity)
            .ThenBy(e => e.label)
            .ToList();

        const float rowHeight = 30f;
        // The scroll view's content height is the row count times 30 px, so for example 12 runes
        // give 360 px; it is 20 px narrower than the panel to leave room for the scrollbar.
        float       viewHeight = defs.Count * rowHeight;
        var         viewRect   = new Rect(0, 0, rect.width - 20f, viewHeight);

        Widgets.BeginScrollView(rect, ref listScroll, viewRect);
        float y = 0f;
        foreach (EnchantmentDef enchant in defs)
        {
            var rowRect = new Rect(0, y, viewRect.width, rowHeight);
            // A row conflicts only when the current rune has a non-empty conflict group, this rune
            // shares that group, and it is a different def; for example, with a rune in group
            // "fire" inscribed, every other "fire" rune is greyed out, while the current one stays
            // selectable.
            bool conflicts = comp?.Enchantment != null
                          && !string.IsNullOrEmpty(comp.Enchantment.conflictGroup)
                          && comp.Enchantment.conflictGroup == enchant.conflictGroup
                          && comp.Enchantment != enchant;

            // Conflicting rows get no highlight and no click handling.
            if (!conflicts)
            {
                if (selected == enchant)
                    Widgets.DrawHighlightSelected(rowRect);
                else if (Mouse.IsOver(rowRect))
                    Widgets.DrawHighlight(rowRect);
            }

            // Conflict grey takes priority over the curse colour, and the curse colour over the
            // rarity colour; the suffix follows the same order.
            Color labelColor = conflicts ? ColorConflict : (enchant.isCursed ? ColorCursed : RarityColor(enchant.rarity));
            Color prev = GUI.color;
            GUI.color  = labelColor;
            string weaponTag = enchant.weaponType switch {
                WeaponTypeFilter.Melee  => " [M]",
                WeaponTypeFilter.Ranged => " [R]",
                _                       => ""
            };
            string suffix = conflicts ? " [X]" : (enchant.isCursed ? " [CURSE]" : "");
            Widgets.Label(new Rect(rowRect.x + 6f, rowRect.y + 6f, rowRect.width - 6f, rowHeight - 6f),
                $"[{enchant.rarity}] {enchant.LabelCap}{weaponTag}{suffix}");
            // Restores the colour so later widgets are not tinted.
            GUI.color = prev;

            if (conflicts)
            {
                if (Mouse.IsOver(rowRect))
                    TooltipHandler.TipRegion(rowRect, $"Conflicts with {comp.Enchantment.LabelCap} — remove it first.");
            }
            else if (Widgets.ButtonInvisible(rowRect))
            {
                // A click only changes the selection; nothing is charged until Apply.
                selected = enchant;
            }
            y += rowHeight;
        }
        Widgets.EndScrollView();
    }

    private void DrawDetail(Rect rect)
    {
        Widgets.DrawMenuSection(rect);
        // Every row below is placed at curY inside an 8 px margin and pushes curY down by its
        // height plus spacing.
        var inner = rect.ContractedBy(8f);

        if (selected == null)
        {
            Widgets.Label(inner, "Select an enchantment to see details.");
            return;
        }

        float curY = inner.y;

        Color prev = GUI.color;
        // The title uses the rarity colour even for cursed runes; the curse is shown on its own
        // line further down.
        GUI.color = RarityColor(selected.rarity);
        Text.Font = GameFont.Medium;
        Widgets.Label(new Rect(inner.x, curY, inner.width, 32f), selected.LabelCap);
        Text.Font = GameFont.Small;
        GUI.color = prev;
        curY += 34f;

        Widgets.Label(new Rect(inner.x, curY, inner.width, 22f), selected.rarity.ToString());
        curY += 26f;

        // The description's height is measured for the panel width, so long text pushes the lines
        // below it down.
        float descH = Text.CalcHeight(selected.description, inner.width);
        Widgets.Label(new Rect(inner.x, curY, inner.width, descH), selected.description);
        curY += descH + 12f;

        if (selected.wielderHediff != null)
        {
            GUI.color = new Color(0.8f, 0.8f, 0.8f);
            Widgets.Label(new Rect(inner.x, curY, inner.width, 22f), $"Effect: {selected.wielderHediff.LabelCap}");
            GUI.color = prev;
            curY += 26f;
        }

        if (selected.isCursed)
        {
            GUI.color = ColorCursed;
            // Lifting costs twice the rarity price, so a 200-silver rune costs 400 to lift.
            Widgets.Label(new Rect(inner.x, curY, inner.width, 22f), $"[CURSE] Lifting costs {selected.SilverCost * 2} silver.");
            GUI.color = prev;
            curY += 26f;
        }

        int cost      = selected.SilverCost;
        // Available silver comes from the map's resource counter, and the cost line turns red when
        // it is short.
        int available = forge.Map.resourceCounter.GetCount(ThingDefOf.Silver);
        GUI.color = available >= cost ? Color.white : Color.red;
        Widgets.Label(new Rect(inner.x, curY, inner.width, 22f), $"Cost: {cost} silver  (available: {available})");
        GUI.color = prev;
    }

    private void DrawButtons(Rect rect)
    {
        // With nothing selected the cost is 0, but canApply still fails because selected is null.
        int  cost       = selected?.SilverCost ?? 0;
        int  available  = forge.Map.resourceCounter.GetCount(ThingDefOf.Silver);
        // Same conflict rule as the list, checked again so a conflicting selection can never be
        // applied.
        bool conflict   = selected != null
                       && comp?.Enchantment != null
                       && !string.IsNullOrEmpty(comp.Enchantment.conflictGroup)
                       && comp.Enchantment.conflictGroup == selected.conflictGroup
                       && comp.Enchantment != selected;
        // A cursed rune is replaced only after Lift Curse has paid its doubled cost.
        bool canApply   = selected != null && available >= cost && comp != null && !conflict
                       && !(comp.Enchantment is { isCursed: true } && comp.Enchantment != selected);
        Color prevColor = GUI.color;
        if (!canApply) GUI.color = new Color(0.5f, 0.5f, 0.5f);
        // The Apply button is always drawn and still takes clicks when greyed; the canApply check
        // below decides whether the click acts.
        bool apply = Widgets.ButtonText(new Rect(rect.x, rect.y, 140f, 36f), "Apply");
        GUI.color  = prevColor;
        if (apply && canApply)
        {
            // A cursed rune first opens a confirmation box whose Confirm runs ApplySelected; the
            // price charged now is the normal cost, not the doubled lift cost.
            if (selected.isCursed)
            {
                int liftCost = selected.SilverCost * 2;
                string warning = $"The {selected.LabelCap} rune carries a dark pact.\n\n" +
                                 $"Once inscribed, removing it will cost {liftCost} silver.\n\n" +
                                 $"Apply for {cost} silver?";
                Find.WindowStack.Add(new Dialog_MessageBox(warning, "Confirm",
                    ApplySelected, "Cancel", null, "Inscribe Cursed Rune?", false, null, null,
                    WindowLayer.Dialog));
            }
            else
            {
                ApplySelected();
            }
            // Returns after an apply click, so the remove or lift button is skipped on that frame.
            return;
        }

        if (comp?.Enchantment != null)
        {
            // A cursed rune can only be removed by paying double through Lift Curse, and that
            // button is greyed but still drawn when silver is short.
            if (comp.Enchantment.isCursed)
            {
                int liftCost = comp.Enchantment.SilverCost * 2;
                bool canLift = available >= liftCost;
                if (!canLift) GUI.color = new Color(0.5f, 0.5f, 0.5f);
                bool lift = Widgets.ButtonText(new Rect(rect.x + 150f, rect.y, 220f, 36f), $"Lift Curse ({liftCost} silver)");
                GUI.color = prevColor;
                if (lift && canLift) LiftCurse(liftCost);
            }
            else
            {
                // A rune that is not cursed can be removed free of charge.
                if (Widgets.ButtonText(new Rect(rect.x + 150f, rect.y, 180f, 36f), "Remove Current"))
                    RemoveCurrent();
            }
        }

    }

    private void ApplySelected()
    {
        // The old rune's effects come off the wielder before SetEnchantment replaces it, because
        // RemoveEnchantment needs the old def.
        if (wielder != null && comp.Enchantment != null)
        {
            EnchantmentUtility.RemoveEnchantment(wielder, comp.Enchantment);
        }

        // Silver is taken from stacks on the forge's map, not from the wielder.
        EnchantmentUtility.ConsumeSilver(forge.Map, selected.SilverCost);
        comp.SetEnchantment(selected);
        if (wielder != null)
        {
            EnchantmentUtility.ApplyEnchantment(wielder, selected);
        }

        Messages.Message($"{weapon.LabelShortCap} inscribed with {selected.LabelCap}.", weapon, MessageTypeDefOf.PositiveEvent);
        Close();
    }

    private void RemoveCurrent()
    {
        if (wielder != null)
        {
            // Runs before the component is cleared, while comp.Enchantment still names the rune
            // whose hediffs must go.
            EnchantmentUtility.RemoveEnchantment(wielder, comp.Enchantment);
        }

        comp.SetEnchantment(null);
        Messages.Message($"Enchantment removed from {weapon.LabelShortCap}.", MessageTypeDefOf.NeutralEvent);
        Close();
    }

    private void LiftCurse(int cost)
    {
        // The doubled cost passed in by DrawButtons is paid before the rune is removed from the
        // wielder and the component.
        EnchantmentUtility.ConsumeSilver(forge.Map, cost);
        if (wielder != null)
        {
            EnchantmentUtility.RemoveEnchantment(wielder, comp.Enchantment);
        }

        comp.SetEnchantment(null);
        Messages.Message($"The curse lifted from {weapon.LabelShortCap}. ({cost} silver consumed)",
            weapon, MessageTypeDefOf.NeutralEvent);
        Close();
    }

    /// <summary>
    /// Any rarity value not listed here falls back to white.
    /// </summary>
    private static Color RarityColor(EnchantmentRarity rarity) => rarity switch
    {
        EnchantmentRarity.Common    => ColorCommon,
        EnchantmentRarity.Uncommon  => ColorUncommon,
        EnchantmentRarity.Rare      => ColorRare,
        EnchantmentRarity.Epic      => ColorEpic,
        EnchantmentRarity.Legendary => ColorLegendary,
        EnchantmentRarity.Mythical  => ColorMythical,
        _                           => Color.white
    };
}
