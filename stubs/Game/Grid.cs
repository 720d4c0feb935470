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

    // One entry per ability icon, row by row, sized so that every row fits the grid's rect.
    void Awake()
    {
        var self = (RectTransform)transform;
        Rect r = self.rect;
        int count = SteamManager.instance != null && SteamManager.instance.abilityIcons.sprites.Count > 0
            ? SteamManager.instance.abilityIcons.sprites.Count : 12;
        rows = (count + columns - 1) / columns;
        entrySize = Mathf.Min(r.width / columns, r.height / rows);
        grid = new AbilityGridEntry[count];
        selectionCircle = (RectTransform)new GameObject("SelectionCircle", typeof(RectTransform)).transform;
        selectionCircle.SetParent(self, false);
        for (int i = 0; i < count; i++)
        {
            var go = new GameObject("Entry" + i, typeof(RectTransform));
            go.transform.SetParent(self, false);
            grid[i] = go.AddComponent<AbilityGridEntry>();
            grid[i].rectTrans = (RectTransform)go.transform;
            grid[i].rectTrans.sizeDelta = new Vector2(entrySize, entrySize);
            grid[i].rectTrans.anchoredPosition = new Vector2((i % columns + 0.5f) * entrySize - r.width / 2f,
                                                             r.height / 2f - (i / columns + 0.5f) * entrySize);
        }
    }

    public void Init(bool keyboardAndMouse)
    {
        usesKeyboardAndMouse = keyboardAndMouse;
        SelectedIcon = 0;
    }

    // Moves the selection by columns and rows, staying on the grid.
    public void Move(int dx, int dy)
    {
        int col = Mathf.Clamp(SelectedIcon % columns + dx, 0, columns - 1);
        int row = Mathf.Clamp(SelectedIcon / columns + dy, 0, rows - 1);
        SelectedIcon = Mathf.Min(row * columns + col, grid.Length - 1);
    }
}
