/*
 * Builds one screen-overlay text window on first use, kept across scene loads and hidden until
 * toggled, and while it is shown rewrites its text every frame from Photon's player list and the
 * plug-in's per-player mod check. The static instance is shared by all the static methods: Toggle
 * builds the window through Ensure when needed, Close and IsOpen do nothing or report false while
 * no window exists, and DestroyInstance clears the instance so the next Ensure builds a fresh
 * window.
 */
using Photon.Pun;
using Photon.Realtime;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TrappedLuggage;

/// <summary>
/// The roster window: lists the room's players and whether each has the mod. One hidden window is
/// kept across scene loads; the plug-in's hotkey toggles it.
/// </summary>
public class ModRosterMenu : MonoBehaviour
{
    private static ModRosterMenu _instance;
    private GameObject _panel;
    private TextMeshProUGUI _text;

    public static bool IsOpen
    {
        get { return _instance != null && _instance._panel != null && _instance._panel.activeSelf; }
    }

    public static void Ensure()
    {
        // A second call reuses the window that already exists.
        if (_instance != null) return;
        GameObject root = new GameObject("TL_ModRosterMenu");
        DontDestroyOnLoad(root);
        Canvas canvas = root.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A sorting order of 500 draws this canvas above overlay canvases with a lower order.
        canvas.sortingOrder = 500;
        // The component sits on the root rather than the panel, so its Update keeps running while
        // the panel is hidden and can check IsOpen.
        _instance = root.AddComponent<ModRosterMenu>();

        GameObject panel = new GameObject("Panel");
        panel.transform.SetParent(root.transform, false);
        panel.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.8f);
        GameObject label = new GameObject("Text");
        label.transform.SetParent(panel.transform, false);
        _instance._text = label.AddComponent<TextMeshProUGUI>();
        _instance._text.fontSize = 24f;
        _instance._panel = panel;
        panel.SetActive(false);
    }

    public static void Toggle()
    {
        Ensure();
        if (IsOpen)
        {
            Close();
            return;
        }
        _instance._panel.SetActive(true);
        // Filled at once so the window never shows an empty frame before the first Update.
        _instance.Refresh();
    }

    public static void Close()
    {
        if (_instance != null && _instance._panel != null) _instance._panel.SetActive(false);
    }

    public static void DestroyInstance()
    {
        if (_instance == null) return;
        Destroy(_instance.gameObject);
        // Cleared so a later Ensure builds a new window instead of returning early.
        _instance = null;
    }

    private void Update()
    {
        // Refreshed every frame while open, so players entering or leaving show at once.
        if (IsOpen) Refresh();
    }

    private void Refresh()
    {
        TrappedLuggagePlugin plugin = TrappedLuggagePlugin.Instance;
        StringBuilder sb = new StringBuilder("Trapped Luggage - players\n");
        if (!PhotonNetwork.InRoom)
        {
            sb.Append("Not in a room.\n");
        }
        else
        {
            foreach (Player player in PhotonNetwork.PlayerList)
            {
                // A blank nickname falls back to the actor number, so actor 3 shows as "Player 3".
                string name = string.IsNullOrEmpty(player.NickName) ? "Player " + player.ActorNumber : player.NickName;
                // With no plug-in instance every player is listed as having no mod.
                bool hasMod = plugin != null && plugin.PlayerHasMod(player);
                sb.Append(name).Append(player.IsLocal ? " (you)" : "").Append(hasMod ? ": has the mod\n" : ": no mod\n");
            }
        }
        if (plugin != null) sb.Append(plugin.RosterHotkeyLabel()).Append(" closes this window.");
        _text.text = sb.ToString();
    }
}
