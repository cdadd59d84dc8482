/*
 * Reference-counts requests for a connecting indicator. Push increments a counter and, if no
 * widget exists, creates one on the front-end canvas, else the game canvas, else any canvas found.
 * Pop decrements the counter and destroys the widget at zero, and CancelAll clears both. Update
 * watches the asset bundle download totals and switches the widget from a subtle spinner to a
 * dialog with progress once a download has lasted half a second or manual size mode is on. Push
 * and Pop do nothing while Enabled is false.
 */
using AssetBundles;
using System;
using UnityEngine;
using UnityEngine.UI;

public class ConnectingUI : Singleton<ConnectingUI> {

    public GameObject uiPrefab;

    ConnectingWidget ui;

    int stack;
    bool downloading;
    DateTime downloadStart = DateTime.UtcNow;

    public bool Enabled { get; set; }

    protected override void Awake() {
        base.Awake();
        Enabled = true;
    }

    public bool IsShowing() {
        return stack > 0 || ui;
    }

    public void Push() {
        if (!Enabled) {
            return;
        }
        stack++;
        // If no canvas is found, the count still rises but no widget exists. A later Push tries
        // creation again.
        if (ui == null)
        {
            Canvas canvas = null;
            if(Singleton<FrontEnd>.Instance)
            {
                canvas = FrontEnd.Instance.FrontEndCanvas;
            }
            else if(Game.Instance)
            {
                canvas = Game.Instance.MainCanvas;
            }
            else
            {
                canvas = GameObject.FindObjectOfType<Canvas>();
            }

            if(canvas != null)
            {
                GameObject obj = GameObject.Instantiate(uiPrefab);
                obj.transform.SetParent(canvas.transform, false);
                ui = obj.GetComponent<ConnectingWidget>();
                // The widget starts in subtle mode with its progress bar empty and hidden. Update
                // reveals the bar when download info should show.
                ui.text.text = "FE_CONNECTING".Localise();
                ui.progress.fillAmount = 0.0f;
                ui.progress.transform.parent.gameObject.SetActive(false);
                ui.SetSubtleMode(true);
            }
        }
    }

    public void Pop() {
        // Extra Pops at zero are ignored, so the count never goes negative.
        if (!Enabled || stack <= 0) {
            return;
        }
        stack--;
        if (stack <= 0) {
            if (ui != null) {
                GameObject.Destroy(ui.gameObject);
                ui = null;
            }
        }
    }

    public void CancelAll() {
        if (ui != null) {
            GameObject.Destroy(ui.gameObject);
            ui = null;
        }
        stack = 0;
    }

    /// <summary>
    /// Picks the unit from the base-1024 logarithm and rounds to one decimal, re-applying the sign.
    /// For example, 1536 gives place 1 and 1.5, so "1.5KB". Zero returns early because the
    /// logarithm of 0 is undefined.
    /// </summary>
    static String BytesToString(long byte_count) {
        string[] suf = { "B", "KB", "MB", "GB", "TB", "PB", "EB" }; //Longs run out around EB
        if (byte_count == 0)
            return "0" + suf[0];
        long bytes = Math.Abs(byte_count);
        int place = Convert.ToInt32(Math.Floor(Math.Log(bytes, 1024)));
        // Clamps to EB so a huge value cannot index past the suffix array.
        if (place >= suf.Length) {
            place = suf.Length - 1;
        }
        double num = Math.Round(bytes / Math.Pow(1024, place), 1);
        return (Math.Sign(byte_count) * num).ToString("0.0") + suf[place];
    }


    bool ShouldDisplayDownloadInfo() {
        if(AssetBundleManager.ManualDownloadSizeMode) {
            return true;
        }

        if(DateTime.UtcNow - downloadStart >= TimeSpan.FromSeconds(0.5))
        {
            return true;
        }
        return false;
    }

    void Update() {
        if (AssetBundleManager.TotalDownloadSize > 0)
        {
            // downloadStart is stamped only on the transition into downloading, so the half-second
            // delay counts from when the total first became non-zero.
            if(!downloading)
            {
                downloadStart = DateTime.UtcNow;
            }
            downloading = true;
            
        }
        else
        {
            downloading = false;
        }

        if(ui == null)
        {
            return;
        }

        if (downloading && ShouldDisplayDownloadInfo())
        {
            ui.SetSubtleMode(false);
            // The text and bar update on first reveal or when the downloaded fraction rises, so
            // the shown progress never moves backwards. For example, 5 MB of 20 MB fills to 0.25.
            if (ui.progress.transform.parent.gameObject.activeSelf == false || ui.progress.fillAmount < ((float)AssetBundleManager.DownloadedSize / AssetBundleManager.TotalDownloadSize))
            {
                ui.text.text = "FE_DOWNLOADING_SHORT".Localise();
                ui.sizeText.text = String.Format("{0} / {1}", BytesToString(AssetBundleManager.DownloadedSize), BytesToString(AssetBundleManager.TotalDownloadSize));
                ui.progress.transform.parent.gameObject.SetActive(true);
                ui.progress.fillAmount = ((float)AssetBundleManager.DownloadedSize / AssetBundleManager.TotalDownloadSize);
            }
        }
        else
        {
            ui.SetSubtleMode(true);
        }
    }
}
