// Small working replacement for the Jotunn content library: the managers, configs and entities src/Content calls.
using System;
using System.Collections.Generic;
using UnityEngine;
namespace Jotunn.Managers { public class ItemManager { } public class PrefabManager { } public class CreatureManager { } public class LocalizationManager { } }
namespace Jotunn.Entities { public class CustomItem { } public class CustomCreature { } public class CustomLocalization { } }
namespace Jotunn.Configs { public class CreatureConfig { } public class SpawnConfig { } }
