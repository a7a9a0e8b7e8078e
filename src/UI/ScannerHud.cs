/*
 * Draws the mod's immediate-mode HUD: toast notifications, a shop terminal prompt, a telemetry
 * strip with incident and contract status, distance beacons over nearby anomalies, and a detail
 * panel for the anomaly the player is holding or looking at. Draw is the single entry point. It
 * creates the shared GUI styles lazily and then picks which panels to show from the game context
 * and config switches. Every panel reads its data from RunSessionManager, CodexSaveStore and the
 * catalogs, and draws through UiTheme. The styles are shared, so each label sets its text colour
 * just before it is drawn.
 */
using CursedCargo.Config;
using CursedCargo.Core;
using CursedCargo.Data;
using UnityEngine;

namespace CursedCargo.UI
{
    public static class ScannerHud
    {
        /// <summary>
        /// Lazily built label styles shared by all panels. Their textColor is changed on every
        /// draw, so no colour carries over from one label to the next.
        /// </summary>
        private static GUIStyle _titleStyle;
        private static GUIStyle _badgeStyle;
        private static GUIStyle _bodyStyle;
        private static GUIStyle _smallStyle;
        private static GUIStyle _valueStyle;
        private static GUIStyle _centerSmallStyle;

        public static void Draw()
        {
            EnsureStyles();
            // Toasts are drawn before any of the early returns, so they also appear in the main
            // menu, while the codex terminal is open and in the shop.
            DrawToasts();

            if (SemiFunc.IsMainMenu())
            {
                return;
            }

            if (CodexTerminalUI.IsOpen)
            {
                return;
            }

            // In the shop, the telemetry switch shows the terminal prompt in place of the strip,
            // and nothing else is drawn.
            if (SemiFunc.RunIsShop())
            {
                if (ModConfig.EnableTelemetryStrip.Value)
                {
                    DrawShopTerminalPrompt();
                }
                return;
            }

            if (!SemiFunc.RunIsLevel())
            {
                return;
            }

            // Beacons need both the config switch and the HazardSense perk. The other two panels
            // depend only on their config switches.
            if (ModConfig.EnableHazardBeacons.Value && RunSessionManager.HasPerk(ContainmentPerkType.HazardSense))
            {
                DrawHazardBeacons();
            }

            if (ModConfig.EnableTelemetryStrip.Value)
            {
                DrawTelemetryStrip();
            }

            if (ModConfig.EnableScannerHud.Value)
            {
                DrawActiveAnomalyScanner();
            }
        }

        /// <summary>
        /// Builds a bottom-centred card for the focused anomaly, stacking rows downward with a
        /// running y offset. The optional meter and status rows add 24 and 20 pixels to the height.
        /// With both rows present the height is 172, so on a 1920x1080 screen the card sits at x
        /// 775 and y 810, which is 98 pixels above the bottom edge.
        /// </summary>
        private static void DrawActiveAnomalyScanner()
        {
            AnomalousCargo focus = GetFocusedAnomaly();
            if (focus == null || focus.Definition == null || focus.Valuable == null)
            {
                return;
            }

            // The anomaly is marked as discovered on every frame it is shown, so focusing it in
            // the scanner counts as discovering it.
            focus.MarkLocalDiscovered();

            AnomalyDefinition def = focus.Definition;
            float panelW = 370f;
            float extra = (!string.IsNullOrEmpty(focus.MeterLabel) ? 24f : 0f) + (!string.IsNullOrEmpty(focus.LiveStatusNote) ? 20f : 0f);
            float panelH = 128f + extra;
            float posX = (Screen.width - panelW) * 0.5f;
            float posY = Screen.height - panelH - 98f;

            Rect hudRect = new Rect(posX, posY, panelW, panelH);
            UiTheme.DrawBorderedBox(hudRect, UiTheme.BgDark, def.PrimaryColor * 0.85f, 1.5f);
            UiTheme.DrawRect(new Rect(hudRect.x, hudRect.y, 5f, hudRect.height), def.PrimaryColor);

            float innerX = hudRect.x + 14f;
            float innerY = hudRect.y + 8f;
            float innerWidth = hudRect.width - 24f;

            _titleStyle.normal.textColor = focus.IsOvercharged ? UiTheme.Gold : UiTheme.TextPrimary;
            string titleStr = focus.IsOvercharged
                ? $"[{def.Code}] OVERCHARGED " + def.DisplayName.ToUpperInvariant()
                : $"[{def.Code}] " + def.DisplayName.ToUpperInvariant();

            // The title is 92 pixels narrower than the content width, which keeps it clear of the
            // tier badge placed 92 pixels in from the right edge.
            GUI.Label(new Rect(innerX, innerY, innerWidth - 92f, 22f), titleStr, _titleStyle);

            Rect badgeRect = new Rect(hudRect.xMax - 92f, innerY + 1f, 82f, 19f);
            UiTheme.DrawRect(badgeRect, def.PrimaryColor * 0.30f);
            // The badge is tinted first and then given a border with a clear fill, so the earlier
            // tint stays visible.
            UiTheme.DrawBorderedBox(badgeRect, Color.clear, def.PrimaryColor, 1f);
            _badgeStyle.normal.textColor = def.PrimaryColor;
            GUI.Label(badgeRect, def.TierLabel, _badgeStyle);

            innerY += 24f;

            int valRounded = Mathf.RoundToInt(focus.Valuable.dollarValueCurrent);
            _valueStyle.normal.textColor = UiTheme.Gold;
            // The current dollar value is rounded to a whole number and formatted with group
            // separators, for example 12345.6 becomes $12,346, followed by the definition's bonus
            // percentage.
            GUI.Label(new Rect(innerX, innerY, 170f, 20f), $"${valRounded:N0}  (+{def.BonusPercent}%)", _valueStyle);

            _smallStyle.normal.textColor = focus.HasTakenDamage ? UiTheme.Red : UiTheme.Green;
            GUI.Label(new Rect(innerX + 175f, innerY + 2f, innerWidth - 175f, 18f), focus.HasTakenDamage ? "INTEGRITY: DAMAGED" : "INTEGRITY: PRISTINE", _smallStyle);

            innerY += 22f;

            if (!string.IsNullOrEmpty(focus.MeterLabel))
            {
                _smallStyle.normal.textColor = UiTheme.TextMuted;
                GUI.Label(new Rect(innerX, innerY, 130f, 16f), focus.MeterLabel, _smallStyle);
                Rect barRect = new Rect(innerX + 132f, innerY + 3f, innerWidth - 134f, 11f);
                // For VolatileNitro the bar colour moves from gold toward red as the meter fills,
                // so a meter at 0.5 is halfway between them. Other anomalies use their primary
                // colour.
                Color barColor = focus.AnomalyType == AnomalyType.VolatileNitro ? Color.Lerp(UiTheme.Gold, UiTheme.Red, focus.MeterPrimary) : def.PrimaryColor;
                // The bar is 212 pixels wide (the content width of 346 minus 134). DrawProgressBar
                // clamps MeterPrimary to 0..1.
                UiTheme.DrawProgressBar(barRect, focus.MeterPrimary, barColor, new Color(0.18f, 0.21f, 0.28f, 0.9f));
                innerY += 22f;
            }

            if (!string.IsNullOrEmpty(focus.LiveStatusNote))
            {
                _smallStyle.normal.textColor = def.SecondaryColor;
                GUI.Label(new Rect(innerX, innerY, innerWidth, 18f), "> " + focus.LiveStatusNote, _smallStyle);
                innerY += 20f;
            }

            _bodyStyle.normal.textColor = UiTheme.TextPrimary;
            GUI.Label(new Rect(innerX, innerY, innerWidth, 34f), def.EffectSummary, _bodyStyle);
            innerY += 34f;

            _smallStyle.normal.textColor = UiTheme.TextMuted;
            GUI.Label(new Rect(innerX, innerY, innerWidth, 32f), "TIP: " + def.CounterplayTip, _smallStyle);
        }

        /// <summary>
        /// Top-right status panel, 16 pixels from the edges. It is 62 pixels tall without a
        /// contract and 104 with one, which leaves room for the divider, the title and description
        /// rows, and the 6-pixel progress bar.
        /// </summary>
        private static void DrawTelemetryStrip()
        {
            float panelW = 278f;
            var activeContract = RunSessionManager.ActiveContract;
            float panelH = activeContract != null ? 104f : 62f;

            float posX = Screen.width - panelW - 16f;
            float posY = 16f;

            // The accent colour and title come from the catalog entry for the active incident.
            var incidentDef = IncidentCatalog.Get(RunSessionManager.ActiveIncident);

            Rect stripRect = new Rect(posX, posY, panelW, panelH);
            UiTheme.DrawBorderedBox(stripRect, UiTheme.BgDark, UiTheme.BorderSubtle, 1f);
            UiTheme.DrawRect(new Rect(stripRect.x, stripRect.y, stripRect.width, 3f), incidentDef.AccentColor);

            float innerX = stripRect.x + 10f;
            float innerY = stripRect.y + 8f;
            float innerWidth = stripRect.width - 20f;

            _titleStyle.normal.textColor = incidentDef.AccentColor;
            GUI.Label(new Rect(innerX, innerY, innerWidth - 72f, 18f), incidentDef.Name.ToUpperInvariant(), _titleStyle);

            _smallStyle.normal.textColor = UiTheme.TextMuted;
            // The codex hotkey hint is right-aligned in a 68-pixel slot that the 72-pixel title
            // reservation leaves free.
            GUI.Label(new Rect(stripRect.xMax - 76f, innerY + 1f, 68f, 16f), $"[{ModConfig.CodexHotkey.Value}] CODEX", _smallStyle);
            innerY += 20f;

            _smallStyle.normal.textColor = UiTheme.TextPrimary;
            int totalAnom = RunSessionManager.ActiveAnomalies.Count;
            int totalExtracted = RunSessionManager.LevelExtractedHistory.Count;
            GUI.Label(new Rect(innerX, innerY, innerWidth, 17f), $"Active Anomalies: {totalAnom}   |   Extracted: {totalExtracted}", _smallStyle);
            innerY += 21f;

            if (activeContract != null)
            {
                UiTheme.DrawRect(new Rect(innerX, innerY, innerWidth, 1f), UiTheme.BorderSubtle);
                innerY += 5f;

                // Completed takes precedence over Failed, so a contract flagged both ways shows
                // green. A contract that is neither shows gold.
                Color contractColor = activeContract.Completed ? UiTheme.Green : (activeContract.Failed ? UiTheme.Red : UiTheme.Gold);
                _smallStyle.normal.textColor = contractColor;
                GUI.Label(new Rect(innerX, innerY, innerWidth - 70f, 16f), "CONTRACT: " + activeContract.Title, _smallStyle);

                _smallStyle.normal.textColor = UiTheme.Gold;
                GUI.Label(new Rect(stripRect.xMax - 72f, innerY, 64f, 16f), $"+${activeContract.RewardCurrency:N0}", _smallStyle);
                innerY += 17f;

                _smallStyle.normal.textColor = UiTheme.TextMuted;
                GUI.Label(new Rect(innerX, innerY, innerWidth - 76f, 16f), activeContract.Description, _smallStyle);

                _smallStyle.normal.textColor = contractColor;
                GUI.Label(new Rect(stripRect.xMax - 80f, innerY, 72f, 16f), activeContract.StatusText, _smallStyle);
                innerY += 18f;

                UiTheme.DrawProgressBar(new Rect(innerX, innerY, innerWidth, 6f), activeContract.Progress01, contractColor, new Color(0.16f, 0.20f, 0.26f, 0.9f));
            }
        }

        /// <summary>
        /// Fixed-size prompt in the same top-right slot as the telemetry strip. It shows clearance
        /// rank and equipped perks against the slot limit that PerkCatalog derives from that rank.
        /// </summary>
        private static void DrawShopTerminalPrompt()
        {
            float panelW = 278f;
            float panelH = 64f;

            float posX = Screen.width - panelW - 16f;
            float posY = 16f;

            Rect stripRect = new Rect(posX, posY, panelW, panelH);
            UiTheme.DrawBorderedBox(stripRect, UiTheme.BgDark, UiTheme.Gold * 0.75f, 1f);
            UiTheme.DrawRect(new Rect(stripRect.x, stripRect.y, stripRect.width, 3f), UiTheme.Gold);

            int rank = CodexSaveStore.ClearanceRank;
            int equipped = CodexSaveStore.Profile.equippedPerks.Count;
            int limit = PerkCatalog.GetMaxEquipSlots(rank);

            _titleStyle.normal.textColor = UiTheme.Gold;
            GUI.Label(new Rect(stripRect.x + 10f, stripRect.y + 8f, stripRect.width - 20f, 18f), "SYNDICATE CONTAINMENT TERMINAL", _titleStyle);

            _smallStyle.normal.textColor = UiTheme.TextPrimary;
            // The rank is shown out of a fixed 10.
            GUI.Label(new Rect(stripRect.x + 10f, stripRect.y + 27f, stripRect.width - 20f, 16f), $"Clearance Rank {rank}/10  |  Perks: {equipped}/{limit}", _smallStyle);

            _smallStyle.normal.textColor = UiTheme.TextMuted;
            GUI.Label(new Rect(stripRect.x + 10f, stripRect.y + 44f, stripRect.width - 20f, 16f), $"Press [{ModConfig.CodexHotkey.Value}] to inspect Codex & Perks", _smallStyle);
        }

        /// <summary>
        /// Toasts stack downward from y 20, centred, with a 58-pixel step: a 52-pixel card plus a
        /// 6-pixel gap. They are drawn in list order.
        /// </summary>
        private static void DrawToasts()
        {
            var notifications = RunSessionManager.ActiveToasts;
            if (notifications.Count == 0)
            {
                return;
            }

            float panelW = 420f;
            float posX = (Screen.width - panelW) * 0.5f;
            float posY = 20f;

            for (int i = 0; i < notifications.Count; i++)
            {
                ToastNotification notif = notifications[i];
                // A toast fades out only in its last 0.7 seconds. With 0.35 seconds remaining,
                // alpha is 0.5. Above 0.7 seconds it stays fully opaque.
                float alpha = Mathf.Clamp01(notif.RemainingSeconds < 0.7f ? notif.RemainingSeconds / 0.7f : 1f);
                Color origColor = GUI.color;
                // GUI.color tints everything drawn after it, including the textures and labels
                // below, which is how the fade applies to the whole card.
                GUI.color = new Color(1f, 1f, 1f, alpha);

                Rect notifRect = new Rect(posX, posY, panelW, 52f);
                UiTheme.DrawBorderedBox(notifRect, UiTheme.BgDark, notif.AccentColor, 1.5f);
                UiTheme.DrawRect(new Rect(notifRect.x, notifRect.y, 5f, notifRect.height), notif.AccentColor);

                _titleStyle.normal.textColor = notif.AccentColor;
                GUI.Label(new Rect(notifRect.x + 14f, notifRect.y + 7f, notifRect.width - 22f, 19f), notif.Title, _titleStyle);

                _bodyStyle.normal.textColor = UiTheme.TextPrimary;
                GUI.Label(new Rect(notifRect.x + 14f, notifRect.y + 26f, notifRect.width - 22f, 20f), notif.Subtitle, _bodyStyle);

                // The colour is restored after each toast so the fade does not leak into later
                // toasts or into the panels drawn after this method.
                GUI.color = origColor;
                posY += 58f;
            }
        }

        /// <summary>
        /// Projects each live anomaly to screen space and draws a small square with its name and
        /// distance in metres. Cargo closer than 2.2 m or farther than 18 m gets no beacon.
        /// </summary>
        private static void DrawHazardBeacons()
        {
            Camera cam = SemiFunc.MainCamera();
            PlayerAvatar avatar = SemiFunc.PlayerAvatarLocal();
            if (cam == null || avatar == null)
            {
                return;
            }

            var anomalies = RunSessionManager.ActiveAnomalies;
            for (int i = 0; i < anomalies.Count; i++)
            {
                AnomalousCargo cargo = anomalies[i];
                if (cargo == null || cargo.IsExtracted || cargo.Valuable == null)
                {
                    continue;
                }

                float dist = Vector3.Distance(avatar.transform.position, cargo.transform.position);
                if (dist < 2.2f || dist > 18f)
                {
                    continue;
                }

                Vector3 screenPos = cam.WorldToScreenPoint(cargo.transform.position + Vector3.up * 0.35f);
                // A non-positive z means the point is behind the camera, where the projected x and
                // y would be mirrored.
                if (screenPos.z <= 0f)
                {
                    continue;
                }

                float screenX = screenPos.x;
                // WorldToScreenPoint measures y from the bottom of the screen and GUI measures
                // from the top, so y is flipped here.
                float screenY = Screen.height - screenPos.y;
                // Points within 16 pixels of any screen edge are culled, so the marker and its
                // label are not clipped at the border.
                if (screenX < 16f || screenX > Screen.width - 16f || screenY < 16f || screenY > Screen.height - 16f)
                {
                    continue;
                }

                Color markerColor = cargo.Definition.PrimaryColor;
                // A 10x10 square centred on the projected point, raised 0.35 units above the
                // cargo's origin, with a 110-pixel centred label just below it.
                Rect beaconRect = new Rect(screenX - 5f, screenY - 5f, 10f, 10f);
                UiTheme.DrawBorderedBox(beaconRect, markerColor * 0.45f, markerColor, 1.5f);

                _centerSmallStyle.normal.textColor = markerColor;
                GUI.Label(new Rect(screenX - 55f, screenY + 7f, 110f, 16f), $"{cargo.Definition.DisplayName} ({Mathf.RoundToInt(dist)}m)", _centerSmallStyle);
            }
        }

        /// <summary>
        /// A held anomaly takes priority over one the player is only looking at. Null is returned
        /// when neither object carries AnomalousCargo, and the scanner panel is then skipped.
        /// </summary>
        private static AnomalousCargo GetFocusedAnomaly()
        {
            PhysGrabObject grabbedObj = SemiFunc.PhysGrabberLocalGetGrabbedPhysGrabObject();
            if (grabbedObj != null)
            {
                AnomalousCargo grabbedCargo = grabbedObj.GetComponent<AnomalousCargo>();
                if (grabbedCargo != null)
                {
                    return grabbedCargo;
                }
            }

            if (PhysGrabber.instance != null && PhysGrabber.instance.currentlyLookingAtPhysGrabObject != null)
            {
                AnomalousCargo lookingCargo = PhysGrabber.instance.currentlyLookingAtPhysGrabObject.GetComponent<AnomalousCargo>();
                if (lookingCargo != null)
                {
                    return lookingCargo;
                }
            }

            return null;
        }

        /// <summary>
        /// _titleStyle serves as the flag for all six styles, because they are always created
        /// together. GUI.skin is read here, so the first call must come from inside an OnGUI pass.
        /// </summary>
        private static void EnsureStyles()
        {
            if (_titleStyle != null)
            {
                return;
            }

            _titleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft,
                wordWrap = false
            };

            _badgeStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 10,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter
            };

            _valueStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleLeft
            };

            _bodyStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 11,
                wordWrap = true,
                alignment = TextAnchor.UpperLeft
            };

            _smallStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 10,
                wordWrap = true,
                alignment = TextAnchor.UpperLeft
            };

            _centerSmallStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 10,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.UpperCenter
            };
        }
    }
}
