// Stand-in for the MeleeWeaponTrail effect (package not available here): keeps the base/tip points of a weapon's
// trail for a short lifetime; once emission stops with AutoDestruct set, it destroys itself when the points expire.
using System.Collections.Generic;
using UnityEngine;

public class MeleeWeaponTrail : MonoBehaviour
{
    private struct Point
    {
        public Vector3 basePosition;
        public Vector3 tipPosition;
        public float time;
    }

    public Transform _base;
    public Transform _tip;
    public bool Emit = true;
    public bool AutoDestruct;
    public float Activation = 1f;
    private const float lifeTime = 0.5f;

    private readonly List<Point> points = new List<Point>();

    public void AddNewPoint()
    {
        if (_base != null && _tip != null)
        {
            points.Add(new Point { basePosition = _base.position, tipPosition = _tip.position, time = Time.time });
        }
    }

    private void Update()
    {
        if (Emit)
        {
            AddNewPoint();
        }
        points.RemoveAll(p => Time.time - p.time > lifeTime);
        if (!Emit && AutoDestruct && points.Count == 0)
        {
            Destroy(gameObject);
        }
    }
}
