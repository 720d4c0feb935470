// Stand-in for the game: the ability selection grid; not the real game, a plain replacement that lets the mod run.
using UnityEngine;

public class AbilityGridEntry : MonoBehaviour
{
    public RectTransform rectTrans;
}

public class AbilityGrid : MonoBehaviour
{
    public int columns = 4;
    public RectTransform selectionCircle;
    public float nonSelectedScale = 0.8f;
    public float selectedScale = 1f;
    public int SelectedIcon;
    private AbilityGridEntry[] grid;
    private int rows;
    private float entrySize = 100f;
    private bool usesKeyboardAndMouse;

    void Awake()
    {
        var self = (RectTransform)transform;
        int count = SteamManager.instance != null && SteamManager.instance.abilityIcons.sprites.Count > 0
            ? SteamManager.instance.abilityIcons.sprites.Count : 12;
        rows = (count + columns - 1) / columns;
        self.sizeDelta = new Vector2(columns * entrySize, rows * entrySize);
        grid = new AbilityGridEntry[count];
        for (int i = 0; i < count; i++)
        {
            var go = new GameObject("Entry" + i, typeof(RectTransform));
            go.transform.SetParent(self, false);
            grid[i] = go.AddComponent<AbilityGridEntry>();
            grid[i].rectTrans = (RectTransform)go.transform;
            grid[i].rectTrans.sizeDelta = new Vector2(entrySize, entrySize);
            grid[i].rectTrans.anchoredPosition = new Vector2(i % columns * entrySize, -(i / columns) * entrySize);
        }
        selectionCircle = (RectTransform)new GameObject("SelectionCircle", typeof(RectTransform)).transform;
        selectionCircle.SetParent(self, false);
    }

    public void Init(bool keyboardAndMouse)
    {
        usesKeyboardAndMouse = keyboardAndMouse;
        SelectedIcon = 0;
    }
}
