/*
 * Stands in for a UI item inside a horizontal scroll view and holds a real child object only while
 * it is on or near screen. Each LateUpdate compares whether the child is active with a horizontal
 * overlap test against ParentRectTransform. Becoming visible takes a child from a static pool
 * shared per closed type T, or instantiates prefab, and then calls ExecuteOnVisible. Leaving sends
 * the child back to the pool, detached. Disabling defers the hide by a frame, so a proxy moved
 * between scroll views keeps its child.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;

public abstract class UIVisibilityProxy<T> : MonoBehaviour where T : class {
  public GameObject prefab;
  /// <summary>
  /// Static, so every proxy with the same T shares it; entries are inactive objects with no parent.
  /// </summary>
  static List<GameObject> pool = new List<GameObject>();

  private RectTransform rectTransform;

  public RectTransform ParentRectTransform { get; set; }
  public Action ExecuteOnVisible { get; set; }
  public T Content { get; set; }

  public static void ClearPool() {
    foreach (GameObject obj in pool) {
      Destroy(obj);
    }
    pool.Clear();
  }

  void Acquire() {
    GameObject obj = null;
    // Drops entries Unity has already destroyed, which compare equal to null.
    pool.RemoveAll(x => x == null);

    // An existing child is reused; the pool is drawn on only when the proxy has none.
    if (transform.childCount > 0) {
      obj = transform.GetChild(0).gameObject;
    } else {
      if (pool.Count > 0) {
        obj = pool[0];
        pool.RemoveAt(0);
      }
      if (obj == null) {
        obj = Instantiate(prefab);
      }
    }

    obj.SetActive(true);
    if (obj.transform.parent != transform) {
      obj.transform.SetParent(transform, false);
    }
  }

  bool Visible {
    get {
      if (transform.childCount == 0) {
        return false;
      }
      return transform.GetChild(0).gameObject.activeInHierarchy;
    }
  }

  void Awake() {
    rectTransform = GetComponent<RectTransform>();
  }

  void OnVisibilityChanged(bool visible) {
    if (visible) {
      Acquire();
      // Invoked without a null check, so it must be set before the proxy can become visible.
      ExecuteOnVisible();
    } else {
      if (transform.childCount > 0) {
        transform.GetChild(0).gameObject.SetActive(false);
        // The child is pooled and then detached; GetChild(0) still refers to it until
        // SetParent(null) runs.
        pool.Add(transform.GetChild(0).gameObject);
        transform.GetChild(0).SetParent(null, false);
      }
    }
  }

  bool destroyed;
  public void Destroy() {
    Content = null;
    // Setting destroyed first stops OnDisable from scheduling a deferred hide on a proxy being
    // torn down.
    destroyed = true;
    OnVisibilityChanged(false);
    Destroy(gameObject);
  }

  // OnDisable and OnEnable are used to keep track when moving between 
  // scroll views within the same frame and wait a frame before hiding content.
  void OnDisable() {
    if (!destroyed && Singleton<Session>.Instance != null) {
      hideNextFrame = true;
      Singleton<Session>.Instance.StartCoroutine(TurnOffNextFrame());
    }
  }

  void OnEnable() {
    hideNextFrame = false;
  }

  bool hideNextFrame = false;
  IEnumerator TurnOffNextFrame() {
    yield return new WaitForEndOfFrame();
    // An OnEnable in the same frame clears hideNextFrame, which cancels the hide.
    if (this != null && gameObject != null && hideNextFrame && !destroyed) {
      hideNextFrame = false;
      OnVisibilityChanged(false);
    }
  }

  // Check if a proxy is visible within its scrollview.
  bool IsVisible() {
    if (ParentRectTransform == null) {
      return false;
    }

    // Don't show old content when it's about to get destroyed
    // in the next frame.
    if(Content == null) {
      return false;
    }

    Vector3[] corners = new Vector3[4];
    rectTransform.GetWorldCorners(corners);
    float maxX = Mathf.Max(corners[0].x, corners[1].x, corners[2].x, corners[3].x);
    float minX = Mathf.Min(corners[0].x, corners[1].x, corners[2].x, corners[3].x);

    ParentRectTransform.GetWorldCorners(corners);
    float parentMaxX = Mathf.Max(corners[0].x, corners[1].x, corners[2].x, corners[3].x);
    float parentMinX = Mathf.Min(corners[0].x, corners[1].x, corners[2].x, corners[3].x);

    // Only x is compared, with one proxy width of slack: with a 100-wide proxy and a parent
    // spanning x 0..200, a proxy at 300..400 still counts as visible, but one at 301..401 does
    // not.
    if (maxX < (parentMinX - (maxX - minX)) || minX > (parentMaxX + (maxX - minX)))
      return false;
    else
      return true;
  }

  public void UpdateVisibility () {
    if (Visible != IsVisible()) {
      // Visible differs from IsVisible here, so toggling it moves the child to the state IsVisible
      // asks for.
      OnVisibilityChanged(!Visible);
    }
  }

  void LateUpdate() {
    UpdateVisibility();
  }
}
