// Stand-in for the game's controls menu: one rebind row per driving action of a player, named from the "Controls" string table.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Player;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Localization.Settings;

namespace Menus
{
    public class ControlsMenu : MonoBehaviour
    {
        public static readonly string[] RebindableActions = { "Accelerate", "SteerLeft", "SteerRight", "Honk", "Dash" };
        public RebindRow rowPrefab;
        public List<RebindRow> rows = new List<RebindRow>();

        // The rows for one player's own actions and device.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BuildRows(PlayerData playerData)
        {
            foreach (var r in rows) if (r) Destroy(r.gameObject);
            rows.Clear();
            var map = playerData.inputs && playerData.inputs.actions ? playerData.inputs.actions.FindActionMap("Player") : null;
            foreach (var name in RebindableActions)
                if (map?.FindAction(name) is { } action) AddRow(action, playerData);
        }

        public RebindRow AddRow(InputAction action, PlayerData playerData)
        {
            var row = Instantiate(rowPrefab, transform, false);
            row.Init(action, GetActionName(action), playerData.device is Gamepad ? "Gamepad" : "Keyboard&Mouse");
            rows.Add(row);
            return row;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetActionName(InputAction action) => LocalizationSettings.StringDatabase.GetLocalizedString("Controls", action.name);
    }

    // One action: its name and what it is bound to on the player's device.
    public class RebindRow : MonoBehaviour
    {
        public TMP_Text actionLabel, bindingLabel;
        public InputAction action;

        public void Init(InputAction inputAction, string displayName, string group)
        {
            action = inputAction;
            actionLabel.text = displayName;
            bindingLabel.text = inputAction.GetBindingDisplayString(InputBinding.MaskByGroup(group));
        }
    }
}
