/*
 * A role document variant whose role defaults to "vol" and which is used up when applied, unless
 * the item JSON sets roleCode or consumeOnUse itself.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.Common;
using Vintagestory.GameContent;
using Vintagestory.Server;

namespace CharselItem
{
    // --- Юзабельный экземпляр
    public class ItemVolnya : ItemRoleDocument
    {
        protected override string FallbackRoleCode { get { return "vol"; } }
        protected override bool FallbackConsumeOnUse { get { return true; } }
    }
}
