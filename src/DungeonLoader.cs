/*
 * Builds a level-select menu with one button per scene name in Dungeons. Clicking a button records
 * its index, tints the selected button white and tints the rest gray. LoadLevel then replaces the
 * current scene with a fixed base scene and loads the chosen dungeon scene on top of it.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

public class DungeonLoader : MonoBehaviour
{

    ////////////////////////////////////////////////////////////////////////////////////////////

    public static DungeonLoader Instance;

    public GameObject ButtonPrefab;

    public LayoutGroup LevelsPanel;

    public System.Collections.Generic.List<string> Dungeons;

    private int SelectedDungeon;

    private System.Collections.Generic.List<Button> DungeonButtons = new System.Collections.Generic.List<Button>();

    void Start()
    {
        Instance = this;

        if(LevelsPanel)
        {
            var i = 0;
            foreach(var dungeon in Dungeons)
            {
                GameObject prefab = Instantiate(ButtonPrefab);
                prefab.transform.SetParent(LevelsPanel.transform, false);

                Button button = prefab.GetComponent<Button>();

                if(button)
                {
                    DungeonButtons.Add(button);

                    TextMeshProUGUI text = prefab.GetComponentInChildren<TextMeshProUGUI>();

                    if(text)
                    {
                        text.text = dungeon;
                    }

                    // Each listener captures its own copy of the index; capturing i directly would
                    // give every button the final count.
                    int copy_i = i;
                    button.onClick.AddListener(delegate { SelectDungeon(copy_i); });
                }

                // The counter advances even when a prefab lacks a Button, keeping it equal to the
                // entry's position in Dungeons.
                i += 1;
            }

            UpdateDungeonSelection();
        }   
    }


    void Update()
    {

    }

    public void SelectDungeon(int dungeon_i)
    {
        SelectedDungeon = dungeon_i;

        UpdateDungeonSelection();
    }

    private void UpdateDungeonSelection()
    {
        for(int i = 0; i < DungeonButtons.Count; ++i)
        {
            ColorBlock c = DungeonButtons[i].colors;

            if (i == SelectedDungeon)
            {
                c.normalColor = Color.white;
            } else {
                c.normalColor = Color.gray;
            }

            DungeonButtons[i].colors = c;
        }
    }

    public void LoadLevel()
    {
        SceneManager.LoadScene("gff_hybrid_double_trouble");
        // Additive mode keeps the base scene loaded beneath the dungeon scene; SelectedDungeon is
        // 0 until a button is clicked.
        SceneManager.LoadScene(Dungeons[SelectedDungeon], LoadSceneMode.Additive);
    }

    public void QuitToFrontend()
    {
        SceneManager.LoadScene("LevelSelector");
    }
}
