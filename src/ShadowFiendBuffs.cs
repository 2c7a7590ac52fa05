/*
 * Creates the survivor's three buff definitions once and collects them in All. Icons come from
 * ShadowFiendAssets, so its Build must run first or the buffs get null icons.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace ShadowFiendMod
{
    internal static class ShadowFiendBuffs
    {
        internal static BuffDef SpeedBuff { get; private set; }
        internal static BuffDef ArmorShredDebuff { get; private set; }
        internal static BuffDef SoulBuff { get; private set; }

        internal static readonly List<BuffDef> All = new List<BuffDef>();

        internal static void Build()
        {
            // SpeedBuff is created first, so a non-null value means Build already ran.
            if (SpeedBuff)
                return;

            SpeedBuff = Create("ShadowFiendFrenzyBuff", ShadowFiendAssets.SpeedBuffIcon, new Color(0.85f, 0.25f, 0.2f), false);
            ArmorShredDebuff = Create("ShadowFiendArmorShred", ShadowFiendAssets.ShredBuffIcon, new Color(0.45f, 0.1f, 0.55f), true);
            SoulBuff = Create("ShadowFiendSoulBuff", ShadowFiendAssets.PassiveIcon, new Color(0.6f, 0.2f, 0.85f), false);
            if (SoulBuff)
            {
                SoulBuff.canStack = true;
                // The soul buff is the only one here that stacks and is shown; Create starts every
                // buff as non-stacking.
                SoulBuff.stackingDisplayMethod = default(BuffDef.StackingDisplayMethod);
                SoulBuff.isHidden = false;
            }
        }

        private static BuffDef Create(string name, Sprite icon, Color color, bool isDebuff)
        {
            var buff = ScriptableObject.CreateInstance<BuffDef>();
            buff.name = name;
            buff.iconSprite = icon;
            buff.buffColor = color;
            buff.canStack = false;
            buff.isDebuff = isDebuff;
            buff.eliteDef = null;
            // Each created buff is appended to All in creation order.
            All.Add(buff);
            return buff;
        }
    }
}
