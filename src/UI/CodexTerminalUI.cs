/*
 * Draws a modal, four-tab terminal with Unity's immediate-mode GUI. The tabs cover anomaly codex
 * progress, the perk loadout, the incident and combo briefing, and lifetime stats with quick
 * client settings. TickInput is meant to run every frame: it flips IsOpen on the configured hotkey
 * or closes on Escape, and while the terminal is open it frees the cursor and suppresses aiming
 * and movement. Draw runs in a GUI pass and renders nothing unless IsOpen is set. Every route that
 * closes the terminal calls CodexSaveStore.SaveIfDirty, so perk changes made while it is open are
 * persisted on close. View state and the lazily built GUIStyles sit in static fields that persist
 * across frames.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using CursedCargo.Core;
using CursedCargo.Data;
using CursedCargo.Config;

namespace CursedCargo.UI
{
    public static class CodexTerminalUI
    {
        /// <summary>
        /// Gates both Draw and the per-frame input lock in TickInput. Only Toggle and Close change
        /// it.
        /// </summary>
        public static bool IsOpen { get; private set; } = false;

        /// <summary>
        /// The index must match both the order of the tabs array in DrawTabBar and the cases in
        /// Draw's switch. A value outside 0..3 draws the frame and tab bar but no content.
        /// </summary>
        private static int _activeTab = 0;
        /// <summary>
        /// Survives tab switches and filter changes, so the detail pane can show an anomaly that
        /// the current tier filter hides from the list.
        /// </summary>
        private static AnomalyType _selectedAnomaly = AnomalyType.Magnetic;
        /// <summary>
        /// The filter loop in DrawCodexTab runs i from -1 to 3 and reads filters[i + 1]. Entries
        /// are matched by comparing (int)def.Tier to this value, so the tier enum's numeric values
        /// must follow the order given here.
        /// </summary>
        private static int _tierFilter = -1; // -1 = All, 0 = Uncommon, 1 = Rare, 2 = Volatile, 3 = Eldritch

        /// <summary>
        /// Each scrolling tab keeps its own offset, so switching tabs and back restores the
        /// previous scroll position.
        /// </summary>
        private static Vector2 _codexListScroll = Vector2.zero;
        private static Vector2 _perksScroll = Vector2.zero;
        private static Vector2 _briefingScroll = Vector2.zero;

        // Custom Styles
        private static GUIStyle _headerStyle;
        /// <summary>
        /// These styles, like _headerStyle above, stay null until EnsureStyles builds them. Each
        /// label overwrites normal.textColor just before it is drawn, so a style's color always
        /// comes from the most recent assignment in the frame.
        /// </summary>
        private static GUIStyle _subHeaderStyle;
        private static GUIStyle _labelStyle;
        private static GUIStyle _mutedStyle;
        private static GUIStyle _btnStyle;
        private static GUIStyle _tabBtnStyle;

        /// <summary>
        /// SaveIfDirty runs only when this call closes the terminal; opening it never saves.
        /// </summary>
        public static void Toggle()
        {
            IsOpen = !IsOpen;
            if (!IsOpen)
            {
                CodexSaveStore.SaveIfDirty();
            }
        }

        /// <summary>
        /// The early return makes repeated calls harmless: a second Escape or button click after
        /// closing triggers no extra save.
        /// </summary>
        public static void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            CodexSaveStore.SaveIfDirty();
        }

        /// <summary>
        /// Hotkey toggling is skipped while a text input is active, so typing the key into a text
        /// field does not open or close the terminal. Because Escape is an else-if branch, a frame
        /// that handles the hotkey ignores Escape.
        /// </summary>
        public static void TickInput()
        {
            // Toggle via configured hotkey
            if (Input.GetKeyDown(ModConfig.CodexHotkey.Value) && SemiFunc.NoTextInputsActive())
            {
                Toggle();
            }
            // Close via [Esc]
            else if (IsOpen && Input.GetKeyDown(KeyCode.Escape))
            {
                Close();
            }

            // Lock player movement & cursor while open
            if (IsOpen)
            {
                // These calls repeat on every frame the terminal is open instead of once on
                // opening, so the unlock and the input suppression are renewed each frame.
                SemiFunc.CursorUnlock(0.15f);
                SemiFunc.InputDisableAiming();
                SemiFunc.InputDisableMovement();
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
            }
        }

        /// <summary>
        /// Drawing order sets stacking: the dim overlay comes first, then the window frame, header
        /// and tab bar, and finally the active tab, so each later call paints over the earlier
        /// ones.
        /// </summary>
        public static void Draw()
        {
            if (!IsOpen) return;
            EnsureStyles();

            // Dim Background Overlay
            UiTheme.DrawRect(new Rect(0, 0, Screen.width, Screen.height), new Color(0f, 0f, 0f, 0.58f));

            float baseW = 960f;
            float baseH = 650f;

            // Each dimension is the smaller of the base size and the screen size minus a 48px
            // margin, and the window is centred. At 1920x1080 the window is 960x650 at (480, 215).
            // At 800x600 it shrinks to 752x552 at (24, 24).
            Rect win = new Rect((Screen.width - Mathf.Min(baseW, Screen.width - 48f)) * 0.5f, (Screen.height - Mathf.Min(baseH, Screen.height - 48f)) * 0.5f, Mathf.Min(baseW, Screen.width - 48f), Mathf.Min(baseH, Screen.height - 48f));

            // Terminal Window Frame
            UiTheme.DrawBorderedBox(win, UiTheme.BgDark, UiTheme.Gold * 0.8f, 2f);
            UiTheme.DrawRect(new Rect(win.x, win.y, win.width, 4f), UiTheme.Gold);

            DrawHeader(win);
            DrawTabBar(win);

            // The content starts 114px below the window top, under the header (starting at +14)
            // and the tab bar (+72 to +104). Its height of win.height - 130 leaves a 16px bottom
            // margin matching the 16px side insets.
            Rect contentArea = new Rect(win.x + 16f, win.y + 114f, win.width - 32f, win.height - 130f);

            // There is no default case, so an out-of-range tab index shows an empty content area.
            switch (_activeTab)
            {
                case 0:
                    DrawCodexTab(contentArea);
                    break;
                case 1:
                    DrawPerksTab(contentArea);
                    break;
                case 2:
                    DrawBriefingTab(contentArea);
                    break;
                case 3:
                    DrawControlsTab(contentArea);
                    break;
            }
        }

        private static void DrawHeader(Rect win)
        {
            float x = win.x + 16f;
            float y = win.y + 14f;

            _headerStyle.normal.textColor = UiTheme.Gold;
            GUI.Label(new Rect(x, y, 480f, 26f), "CURSED CARGO // SYNDICATE CONTAINMENT TERMINAL", _headerStyle);

            int rank = CodexSaveStore.ClearanceRank;
            int xp = CodexSaveStore.Profile.containmentXp;
            int currentRankXp = CodexSaveStore.XpForCurrentRank;
            int nextRankXp = CodexSaveStore.XpForNextRank;
            // Progress is the fraction of the XP span between the current and next rank
            // thresholds. For example, xp 350 with thresholds 300 and 500 gives 50/200 = 0.25.
            // Mathf.Max(1, ...) keeps the divisor positive when the thresholds are equal, and rank
            // 10 or above always shows a full bar.
            float prog = rank >= 10 ? 1.0f : Mathf.Clamp01((float)(xp - currentRankXp) / Mathf.Max(1, nextRankXp - currentRankXp));

            _mutedStyle.normal.textColor = UiTheme.TextMuted;
            // The perk slot limit comes from the current clearance rank, the same lookup
            // DrawPerksTab uses.
            GUI.Label(new Rect(x, y + 26f, 280f, 18f), $"Clearance Rank {rank}/10   |   Codex: {CodexSaveStore.DiscoveredCount}/{AnomalyCatalog.All.Count}   |   Perks: {CodexSaveStore.Profile.equippedPerks.Count}/{PerkCatalog.GetMaxEquipSlots(rank)}", _mutedStyle);

            UiTheme.DrawProgressBar(new Rect(x + 295f, y + 30f, 240f, 10f), prog, UiTheme.Gold, new Color(0.18f, 0.21f, 0.28f, 0.9f));

            // Close Button
            if (GUI.Button(new Rect(win.xMax - 92f, y + 2f, 76f, 28f), "CLOSE [X]", _btnStyle))
            {
                Close();
            }
        }

        private static void DrawTabBar(Rect win)
        {
            // The counts in the first two labels are literal text; they are not read from
            // AnomalyCatalog or PerkCatalog.
            string[] tabs = { "FIELD CODEX (24)", "CONTAINMENT PERKS (12)", "SYNDICATE BRIEFING", "TELEMETRY & CONTROLS" };
            float x = win.x + 16f;
            float y = win.y + 72f;
            // The 32px subtracted covers the side insets and 18px covers three 6px gaps between
            // four tabs. With a 960px window each tab is (960 - 50) / 4 = 227.5px wide, and the
            // last one ends 16px from the right edge.
            float w = (win.width - 32f - 18f) / 4f;

            for (int i = 0; i < tabs.Length; i++)
            {
                Rect btn = new Rect(x + i * (w + 6f), y, w, 32f);
                bool active = _activeTab == i;
                // The tab's visible box is drawn first. The button drawn over it uses a
                // label-based style, so it adds only text and click handling.
                UiTheme.DrawBorderedBox(btn, active ? UiTheme.BgCardHover : UiTheme.BgPanel, active ? UiTheme.Gold : UiTheme.BorderSubtle, active ? 1.5f : 1f);
                _tabBtnStyle.normal.textColor = active ? UiTheme.Gold : UiTheme.TextPrimary;
                if (GUI.Button(btn, tabs[i], _tabBtnStyle))
                {
                    _activeTab = i;
                }
            }
        }

        // ==========================================
        // TAB 1: FIELD CODEX (24 ANOMALIES)
        // ==========================================
        private static void DrawCodexTab(Rect area)
        {
            // Top tier filters
            string[] filters = { "ALL", "UNCOMMON", "RARE", "VOLATILE", "ELDRITCH" };
            float fx = area.x;
            // Running from -1 lets one loop draw the ALL button together with the four tier
            // buttons. Each index also serves as the value stored into _tierFilter.
            for (int i = -1; i <= 3; i++)
            {
                Rect fBtn = new Rect(fx, area.y, 102f, 24f);
                bool fActive = _tierFilter == i;
                // Index -1 has no tier, so it uses the primary text color. The other indices are
                // cast to AnomalyTier to get their tier color.
                Color fCol = i < 0 ? UiTheme.TextPrimary : AnomalyDefinition.GetTierColor((AnomalyTier)i);
                UiTheme.DrawBorderedBox(fBtn, fActive ? fCol * 0.25f : UiTheme.BgPanel, fActive ? fCol : UiTheme.BorderSubtle, 1f);
                _tabBtnStyle.normal.textColor = fActive ? fCol : UiTheme.TextMuted;
                if (GUI.Button(fBtn, filters[i + 1], _tabBtnStyle)) _tierFilter = i;
                fx += 108f;
            }

            // The list has a fixed width of 340px. The detail pane takes the remaining width after
            // a 14px gap.
            Rect listRect = new Rect(area.x, area.y + 32f, 340f, area.height - 32f);
            Rect detailRect = new Rect(listRect.xMax + 14f, area.y + 32f, area.width - listRect.width - 14f, area.height - 32f);

            UiTheme.DrawBorderedBox(listRect, UiTheme.BgPanel, UiTheme.BorderSubtle, 1f);
            UiTheme.DrawBorderedBox(detailRect, UiTheme.BgPanel, UiTheme.BorderSubtle, 1f);

            // Filter and draw List
            List<AnomalyDefinition> filtered = new List<AnomalyDefinition>();
            // The filtered list is rebuilt from the catalog on every GUI call; nothing is cached
            // between frames.
            foreach (var def in AnomalyCatalog.All)
            {
                if (_tierFilter < 0 || (int)def.Tier == _tierFilter)
                {
                    filtered.Add(def);
                }
            }

            float itemH = 38f;
            // The scroll content is at least as tall as the visible area, so short lists don't
            // scroll. Each row takes 42px (38 plus a 4px gap) and 8px pads the ends; 24 entries
            // give 24 * 42 + 8 = 1016px. The 20px cut from the width leaves room for the vertical
            // scrollbar.
            Rect viewList = new Rect(0, 0, listRect.width - 20f, Mathf.Max(listRect.height - 8f, filtered.Count * (itemH + 4f) + 8f));
            _codexListScroll = GUI.BeginScrollView(new Rect(listRect.x + 4f, listRect.y + 4f, listRect.width - 8f, listRect.height - 8f), _codexListScroll, viewList);

            for (int i = 0; i < filtered.Count; i++)
            {
                AnomalyDefinition def = filtered[i];
                AnomalyCodexEntry entry = CodexSaveStore.GetEntry(def.Type);
                // A missing save entry is treated the same as one not yet discovered.
                bool discovered = entry != null && entry.discovered;
                bool selected = _selectedAnomaly == def.Type;

                Rect itemRect = new Rect(2f, 4f + i * (itemH + 4f), viewList.width - 4f, itemH);
                UiTheme.DrawBorderedBox(itemRect, selected ? UiTheme.BgCardHover : UiTheme.BgCard, selected ? def.PrimaryColor : UiTheme.BorderSubtle, selected ? 1.5f : 1f);
                UiTheme.DrawRect(new Rect(itemRect.x, itemRect.y, 4f, itemRect.height), def.PrimaryColor);

                _labelStyle.normal.textColor = discovered ? UiTheme.TextPrimary : UiTheme.TextMuted;
                // Code and name show either way; undiscovered entries just get a suffix and muted
                // text.
                string name = discovered ? $"[{def.Code}] {def.DisplayName}" : $"[{def.Code}] {def.DisplayName} (Undiscovered)";
                GUI.Label(new Rect(itemRect.x + 10f, itemRect.y + 3f, itemRect.width - 84f, 18f), name, _labelStyle);

                _mutedStyle.normal.textColor = def.PrimaryColor;
                GUI.Label(new Rect(itemRect.x + 10f, itemRect.y + 20f, itemRect.width - 84f, 16f), $"{def.TierLabel}  •  +{def.BonusPercent}% Value", _mutedStyle);

                _mutedStyle.normal.textColor = discovered ? UiTheme.Green : UiTheme.TextMuted;
                // Discovered implies entry is non-null, so extractedCount is read only when an
                // entry exists.
                GUI.Label(new Rect(itemRect.xMax - 72f, itemRect.y + 10f, 66f, 18f), discovered ? $"x{entry.extractedCount}" : "LOCKED", _mutedStyle);

                // An invisible, style-less button covering the whole row is drawn after the
                // labels, so a click anywhere on the row selects that anomaly.
                if (GUI.Button(itemRect, GUIContent.none, GUIStyle.none)) _selectedAnomaly = def.Type;
            }
            GUI.EndScrollView();

            // The detail pane always shows _selectedAnomaly, even when the active filter excludes
            // it from the list.
            DrawAnomalyDetail(detailRect, AnomalyCatalog.GetRequired(_selectedAnomaly));
        }

        /// <summary>
        /// The layout is a fixed vertical stack: y advances by each block's height plus a small
        /// gap, so resizing one block means adjusting the y increment that follows it.
        /// </summary>
        private static void DrawAnomalyDetail(Rect area, AnomalyDefinition def)
        {
            AnomalyCodexEntry entry = CodexSaveStore.GetEntry(def.Type);
            bool discovered = entry != null && entry.discovered;

            float x = area.x + 18f;
            float y = area.y + 16f;
            float w = area.width - 36f;

            // Top highlight bar
            UiTheme.DrawRect(new Rect(area.x, area.y, area.width, 4f), def.PrimaryColor);

            _headerStyle.normal.textColor = def.PrimaryColor;
            GUI.Label(new Rect(x, y, w, 28f), $"[{def.Code}]  {def.DisplayName.ToUpperInvariant()}", _headerStyle);
            y += 28f;

            _subHeaderStyle.normal.textColor = UiTheme.TextMuted;
            GUI.Label(new Rect(x, y, w, 20f), $"{def.TierLabel} ANOMALY   |   {def.Tagline}   |   BASE VALUE: +{def.BonusPercent}%", _subHeaderStyle);
            y += 28f;

            UiTheme.DrawRect(new Rect(x, y, w, 1f), UiTheme.BorderSubtle);
            y += 12f;

            _subHeaderStyle.normal.textColor = UiTheme.Gold;
            GUI.Label(new Rect(x, y, w, 18f), "BEHAVIOR & MECHANICS", _subHeaderStyle);
            y += 20f;

            _labelStyle.normal.textColor = UiTheme.TextPrimary;
            GUI.Label(new Rect(x, y, w, 62f), def.EffectSummary, _labelStyle);
            y += 66f;

            _subHeaderStyle.normal.textColor = UiTheme.Green;
            GUI.Label(new Rect(x, y, w, 18f), "CONTAINMENT COUNTERPLAY", _subHeaderStyle);
            y += 20f;

            _labelStyle.normal.textColor = UiTheme.TextPrimary;
            GUI.Label(new Rect(x, y, w, 54f), def.CounterplayTip, _labelStyle);
            y += 58f;

            _subHeaderStyle.normal.textColor = def.SecondaryColor;
            GUI.Label(new Rect(x, y, w, 18f), "SYNDICATE ARCHIVE NOTE", _subHeaderStyle);
            y += 20f;

            _mutedStyle.normal.textColor = UiTheme.TextMuted;
            // The lore text is replaced by a placeholder until the anomaly has been discovered.
            GUI.Label(new Rect(x, y, w, 60f), discovered ? def.CodexLore : "Encounter this anomaly in the field to decrypt the Syndicate archive dossier.", _mutedStyle);
            y += 68f;

            UiTheme.DrawRect(new Rect(x, y, w, 1f), UiTheme.BorderSubtle);
            y += 12f;

            // Telemetry footer stats
            Rect statsRect = new Rect(x, y, w, 78f);
            UiTheme.DrawBorderedBox(statsRect, UiTheme.BgCard, UiTheme.BorderSubtle, 1f);

            _labelStyle.normal.textColor = UiTheme.TextPrimary;
            GUI.Label(new Rect(statsRect.x + 12f, statsRect.y + 10f, w - 24f, 20f), $"Status: {(discovered ? "CATALOGED" : "UNDISCOVERED")}    |    Audio Signature: {def.AudioProfile}", _labelStyle);
            // The null-conditional reads fall back to 0 when there is no save entry for this
            // anomaly.
            GUI.Label(new Rect(statsRect.x + 12f, statsRect.y + 32f, w - 24f, 20f), $"Total Extracted: {(entry?.extractedCount ?? 0)}    |    Pristine Deliveries: {(entry?.pristineCount ?? 0)}", _labelStyle);
            // The first $ is a literal dollar sign before the interpolation. N0 adds group
            // separators and no decimals, so 12500 prints as 12,500 in cultures that group with
            // commas.
            GUI.Label(new Rect(statsRect.x + 12f, statsRect.y + 52f, w - 24f, 20f), $"Highest Recorded Appraisal: ${(entry?.highestValue ?? 0):N0}", _labelStyle);
        }

        // ==========================================
        // TAB 2: CONTAINMENT PERKS (12 PERKS)
        // ==========================================
        private static void DrawPerksTab(Rect area)
        {
            int maxSlots = PerkCatalog.GetMaxEquipSlots(CodexSaveStore.ClearanceRank);
            int equipped = CodexSaveStore.Profile.equippedPerks.Count;

            _subHeaderStyle.normal.textColor = UiTheme.TextPrimary;
            GUI.Label(new Rect(area.x, area.y, area.width, 22f), $"ACTIVE LOADOUT: {equipped} / {maxSlots} SLOTS   (Unlock extra slots at Clearance Rank 5 and Rank 9. Earn XP by discovering & extracting anomalies!)", _subHeaderStyle);

            Rect scrollArea = new Rect(area.x, area.y + 28f, area.width, area.height - 28f);
            int cols = 2;
            // Rows are rounded up so an odd count still gets its last row. For example, 12 perks
            // need 6 rows and a content height of 6 * 114 + 8 = 692px.
            int rows = Mathf.CeilToInt(PerkCatalog.All.Count / (float)cols);
            // The 28px subtracted leaves room for the 10px column gap and the scrollbar.
            float cardW = (scrollArea.width - 28f) / cols;
            float cardH = 104f;
            Rect viewPerks = new Rect(0, 0, scrollArea.width - 18f, rows * (cardH + 10f) + 8f);

            _perksScroll = GUI.BeginScrollView(scrollArea, _perksScroll, viewPerks);

            for (int i = 0; i < PerkCatalog.All.Count; i++)
            {
                ContainmentPerkDefinition p = PerkCatalog.All[i];
                // Cards fill left to right, then wrap: index 5 lands in column 1, row 2.
                int col = i % cols;
                int row = i / cols;
                Rect cardRect = new Rect(col * (cardW + 10f), row * (cardH + 10f), cardW, cardH);

                bool unlocked = CodexSaveStore.IsPerkUnlocked(p.Type);
                bool equippedNow = CodexSaveStore.IsPerkEquipped(p.Type);

                // The border follows a fixed priority: the perk's accent color if equipped, the
                // subtle border if unlocked, and a dim grey if locked.
                Color border = equippedNow ? p.AccentColor : unlocked ? UiTheme.BorderSubtle : new Color(0.22f, 0.22f, 0.25f, 0.6f);
                UiTheme.DrawBorderedBox(cardRect, equippedNow ? UiTheme.BgCardHover : UiTheme.BgCard, border, equippedNow ? 2f : 1f);
                UiTheme.DrawRect(new Rect(cardRect.x, cardRect.y, 5f, cardRect.height), unlocked ? p.AccentColor : Color.gray);

                _subHeaderStyle.normal.textColor = unlocked ? p.AccentColor : UiTheme.TextMuted;
                GUI.Label(new Rect(cardRect.x + 12f, cardRect.y + 8f, cardRect.width - 110f, 20f), p.Name, _subHeaderStyle);

                _labelStyle.normal.textColor = unlocked ? UiTheme.TextPrimary : UiTheme.TextMuted;
                GUI.Label(new Rect(cardRect.x + 12f, cardRect.y + 30f, cardRect.width - 22f, 20f), p.ShortEffect, _labelStyle);

                _mutedStyle.normal.textColor = UiTheme.TextMuted;
                GUI.Label(new Rect(cardRect.x + 12f, cardRect.y + 50f, cardRect.width - 22f, 46f), p.DetailedDescription, _mutedStyle);

                // Action button
                Rect actionRect = new Rect(cardRect.xMax - 96f, cardRect.y + 8f, 86f, 24f);
                // Locked perks show their required rank instead of a button, so they cannot be
                // toggled here.
                if (!unlocked)
                {
                    _mutedStyle.normal.textColor = UiTheme.Red;
                    GUI.Label(actionRect, $"RANK {p.RequiredRank}", _mutedStyle);
                }
                else
                {
                    if (GUI.Button(actionRect, equippedNow ? "EQUIPPED" : "EQUIP", _btnStyle))
                    {
                        // The broadcast happens only when TogglePerk reports a change and this
                        // client is the host or playing solo. It sends the current incident and
                        // contract together with the new equipped-perk mask.
                        bool changed = CodexSaveStore.TogglePerk(p.Type);
                        if (changed && SemiFunc.IsMasterClientOrSingleplayer())
                        {
                            CursedCargo.Network.NetworkSync.BroadcastLevelState(RunSessionManager.ActiveIncident, RunSessionManager.ActiveContract, CodexSaveStore.GetEquippedPerkMask());
                        }
                    }
                }
            }

            GUI.EndScrollView();
        }

        // ==========================================
        // TAB 3: SYNDICATE BRIEFING
        // ==========================================
        private static void DrawBriefingTab(Rect area)
        {
            // The scroll content height is a fixed 760px rather than computed from the number of
            // combos.
            Rect viewRect = new Rect(0, 0, area.width - 18f, 760f);

            _briefingScroll = GUI.BeginScrollView(area, _briefingScroll, viewRect);

            float y = 4f;
            float w = viewRect.width - 8f;

            // ACTIVE INCIDENT & CONTRACT CARD
            var incDef = IncidentCatalog.Get(RunSessionManager.ActiveIncident);
            Rect contractCard = new Rect(4f, y, w, 118f);
            UiTheme.DrawBorderedBox(contractCard, UiTheme.BgCard, incDef.AccentColor, 1.5f);

            _subHeaderStyle.normal.textColor = incDef.AccentColor;
            GUI.Label(new Rect(contractCard.x + 14f, contractCard.y + 10f, w - 28f, 20f), $"ACTIVE INCIDENT: {incDef.Name.ToUpperInvariant()}  [{incDef.ShortTag}]", _subHeaderStyle);

            _labelStyle.normal.textColor = UiTheme.TextPrimary;
            GUI.Label(new Rect(contractCard.x + 14f, contractCard.y + 32f, w - 28f, 34f), incDef.Description, _labelStyle);

            var contract = RunSessionManager.ActiveContract;
            // With no active contract, a placeholder line is shown instead of the title, status
            // and reward.
            string contractLabel = contract != null ? $"ACTIVE CONTRACT: {contract.Title} — {contract.Description}  [{contract.StatusText} | +${contract.RewardCurrency:N0}]" : "ACTIVE CONTRACT: None assigned (enter a level to receive a Syndicate Bounty).";
            _labelStyle.normal.textColor = UiTheme.Gold;
            GUI.Label(new Rect(contractCard.x + 14f, contractCard.y + 72f, w - 28f, 36f), contractLabel, _labelStyle);

            // 130 = the 118px card plus a 12px gap before the combos header.
            y += 130f;

            // COMBOS TABLE
            _subHeaderStyle.normal.textColor = UiTheme.Gold;
            GUI.Label(new Rect(4f, y, w, 22f), "EXTRACTION SYNERGY COMBOS (EXTRACT MATCHING SETS IN THE SAME EXTRACTION TUBE)", _subHeaderStyle);
            y += 26f;

            for (int i = 0; i < ComboCatalog.All.Count; i++)
            {
                ExtractionComboDefinition c = ComboCatalog.All[i];
                // A combo counts as logged once it is recorded in the saved profile, and a logged
                // combo gets its accent-colored border.
                bool logged = CodexSaveStore.HasCombo(c.Id);
                Rect row = new Rect(4f, y, w, 46f);
                UiTheme.DrawBorderedBox(row, UiTheme.BgCard, logged ? c.AccentColor : UiTheme.BorderSubtle, 1f);
                UiTheme.DrawRect(new Rect(row.x, row.y, 4f, row.height), c.AccentColor);

                _subHeaderStyle.normal.textColor = c.AccentColor;
                GUI.Label(new Rect(row.x + 12f, row.y + 4f, 240f, 18f), c.Name.ToUpperInvariant(), _subHeaderStyle);

                _labelStyle.normal.textColor = UiTheme.Gold;
                GUI.Label(new Rect(row.xMax - 190f, row.y + 4f, 100f, 18f), $"+${c.BaseBonusCurrency:N0}", _labelStyle);

                _mutedStyle.normal.textColor = logged ? UiTheme.Green : UiTheme.TextMuted;
                GUI.Label(new Rect(row.xMax - 86f, row.y + 4f, 78f, 18f), logged ? "LOGGED" : "UNSEEN", _mutedStyle);

                _mutedStyle.normal.textColor = UiTheme.TextPrimary;
                GUI.Label(new Rect(row.x + 12f, row.y + 23f, w - 24f, 18f), c.RequirementText, _mutedStyle);

                // Each combo row is 46px tall plus a 6px gap.
                y += 52f;
            }

            GUI.EndScrollView();
        }

        // ==========================================
        // TAB 4: TELEMETRY & CONTROLS
        // ==========================================
        private static void DrawControlsTab(Rect area)
        {
            float x = area.x + 6f;
            float y = area.y + 6f;
            float w = area.width - 12f;

            // Service record stats
            var profile = CodexSaveStore.Profile;
            Rect statCard = new Rect(x, y, w, 106f);
            UiTheme.DrawBorderedBox(statCard, UiTheme.BgCard, UiTheme.BorderSubtle, 1f);

            _subHeaderStyle.normal.textColor = UiTheme.Gold;
            GUI.Label(new Rect(x + 14f, y + 10f, w - 28f, 20f), "LIFETIME SYNDICATE SERVICE RECORD", _subHeaderStyle);

            _labelStyle.normal.textColor = UiTheme.TextPrimary;
            GUI.Label(new Rect(x + 14f, y + 34f, w - 28f, 20f), $"Total Anomalies Extracted: {profile.totalAnomaliesExtracted}   |   Pristine Deliveries: {profile.totalPristineExtracted}   |   Contracts Completed: {profile.totalContractsCompleted}", _labelStyle);
            // The incident total in this label is the literal 10, not a catalog count.
            GUI.Label(new Rect(x + 14f, y + 56f, w - 28f, 20f), $"Lifetime Cursed Earnings: ${profile.totalCursedEarnings:N0}   |   Combos Logged: {profile.triggeredCombos.Count}/{ComboCatalog.All.Count}   |   Incidents Survived: {profile.experiencedIncidents.Count}/10", _labelStyle);
            GUI.Label(new Rect(x + 14f, y + 78f, w - 28f, 20f), $"Current Level — Active Anomalies: {RunSessionManager.ActiveAnomalies.Count}   |   Extracted This Level: {RunSessionManager.LevelExtractedHistory.Count}   |   Volatile Detonations: {RunSessionManager.VolatileDetonationsThisLevel}", _labelStyle);

            y += 120f;

            // Quick toggle settings panel
            Rect togglePanel = new Rect(x, y, w, 210f);
            UiTheme.DrawBorderedBox(togglePanel, UiTheme.BgCard, UiTheme.BorderSubtle, 1f);

            _subHeaderStyle.normal.textColor = UiTheme.TextPrimary;
            GUI.Label(new Rect(x + 14f, y + 10f, w - 28f, 20f), "QUICK CLIENT PREFERENCES (ALL SETTINGS ALSO AVAILABLE IN REPOConfig / BEPINEX CONFIG)", _subHeaderStyle);

            float rowY = y + 38f;
            // Each toggle writes its result straight back to the config entry on every GUI call,
            // so changes apply immediately without a separate save step.
            ModConfig.EnableScannerHud.Value = GUI.Toggle(new Rect(x + 16f, rowY, 320f, 22f), ModConfig.EnableScannerHud.Value, " Enable Live Anomaly Scanner HUD");
            ModConfig.EnableTelemetryStrip.Value = GUI.Toggle(new Rect(x + 360f, rowY, 320f, 22f), ModConfig.EnableTelemetryStrip.Value, " Enable Top-Right Incident & Contract Strip");

            rowY += 28f;
            ModConfig.EnableVisualAuras.Value = GUI.Toggle(new Rect(x + 16f, rowY, 320f, 22f), ModConfig.EnableVisualAuras.Value, " Enable Glowing Anomaly Visual Auras");
            ModConfig.EnableHazardBeacons.Value = GUI.Toggle(new Rect(x + 360f, rowY, 320f, 22f), ModConfig.EnableHazardBeacons.Value, " Enable Hazard Sense World Beacons");

            rowY += 28f;
            ModConfig.EnableProceduralAudio.Value = GUI.Toggle(new Rect(x + 16f, rowY, 320f, 22f), ModConfig.EnableProceduralAudio.Value, " Enable Synthesized Anomaly Sound Effects");
            ModConfig.EnableVoicePitchEffects.Value = GUI.Toggle(new Rect(x + 360f, rowY, 320f, 22f), ModConfig.EnableVoicePitchEffects.Value, " Enable Helium / Eldritch Voice Pitch FX");

            rowY += 34f;
            _labelStyle.normal.textColor = UiTheme.TextPrimary;
            // The volume value is shown as a percentage, so the slider maximum of 1.5 displays as
            // 150%.
            GUI.Label(new Rect(x + 16f, rowY, 200f, 20f), $"SFX Volume: {Mathf.RoundToInt(ModConfig.AudioVolume.Value * 100f)}%", _labelStyle);
            ModConfig.AudioVolume.Value = GUI.HorizontalSlider(new Rect(x + 210f, rowY + 4f, 260f, 18f), ModConfig.AudioVolume.Value, 0f, 1.5f);

            rowY += 36f;
            // Host controls & sync
            if (SemiFunc.IsMasterClientOrSingleplayer() && SemiFunc.RunIsLevel())
            {
                if (GUI.Button(new Rect(x + 16f, rowY, 260f, 28f), "HOST: MUTATE HELD / AIMED VALUABLE", _btnStyle))
                {
                    // It is called with null; what it mutates is decided inside
                    // TryMutateTargetValuable.
                    CursedCargo.Commands.CargoChatCommands.TryMutateTargetValuable(null);
                }

                if (GUI.Button(new Rect(x + 290f, rowY, 240f, 28f), "HOST: RE-SYNC STATE TO LOBBY", _btnStyle))
                {
                    // The full state is broadcast first, then a local toast confirms it for 3.5
                    // seconds.
                    RunSessionManager.BroadcastFullStateToClients();
                    RunSessionManager.PushToast("STATE RE-SYNCED", "Broadcasted anomaly & contract state to all players.", UiTheme.Green, 3.5f);
                }
            }
            else
            {
                _mutedStyle.normal.textColor = UiTheme.TextMuted;
                GUI.Label(new Rect(x + 16f, rowY, w - 32f, 24f), "Host sandbox controls become available during an active level when you are the Host or playing Solo.", _mutedStyle);
            }
        }

        /// <summary>
        /// Builds all six styles once. The null check on _headerStyle guards all of them, since
        /// they are assigned together. GUI.skin is only usable during a GUI pass, which is why this
        /// runs from Draw and not from a static constructor.
        /// </summary>
        private static void EnsureStyles()
        {
            if (_headerStyle != null) return;

            _headerStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 18,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft
            };

            _subHeaderStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft
            };

            _labelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                wordWrap = true,
                alignment = TextAnchor.UpperLeft
            };

            _mutedStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11,
                wordWrap = true,
                alignment = TextAnchor.UpperLeft
            };

            _btnStyle = new GUIStyle(GUI.skin.button)
            {
                fontSize = 11,
                fontStyle = FontStyle.Bold
            };

            // Based on the label skin, not the button skin, so tab and filter buttons have no skin
            // background and show the boxes drawn beneath them.
            _tabBtnStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter
            };
        }
    }
}
