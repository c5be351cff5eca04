using System.Collections.Generic;
using UnityEngine;

[ExecuteAlways]
public class SplineHolder : Holder<BezierSpline> {
    [field: SerializeField] public bool ShowSampledPoints { get; set; }
    [field: SerializeField] public bool ShowOffsetCurve { get; set; }
    /// <summary>
    /// Range limits apply only in the inspector; code can set values outside them.
    /// </summary>
    [field: SerializeField, Range(0.1f, 20f)] public float OffsetCurveDistance { get; set; }
    [field: SerializeField, Range(0.1f, 3f)] public float SampledPointsGranularity { get; set; }

    /**
     * Represents settings for when the spline is modified AND is in edit mode,
     * to specify which end the new anchor should be added to.
     */
    [field: SerializeField, HideInInspector] public LinearNetworkElement.LinearEnd NewAnchorsEnd { get; set; }
    public PathHolder AssociatedPathHolder { get; internal set; }

    public override void Initialize() {
        if (!Initialized) {
            if (Element == null) {
                Element = new BezierSpline(Vector3.zero);
                // New splines grow at the tail by default; a loaded spline keeps its saved
                // setting.
                NewAnchorsEnd = LinearNetworkElement.LinearEnd.Tail;
            }

            // I'm quite sure this can be initialized in the constructor,
            // but since the constructor is called before the MonoBehaviour
            // constructs its fields (or something along those lines), 
            // the initializer has to be called explicitly elsewhere.
            Element.AttachedStrips = new List<Strip>();

            base.Initialize();
        }
    }

    protected override void DestroyElement() { Element = null; }

    public IEnumerable<BezierSpline.SampledPoint> SamplePoints() { return Element.SamplePoints(SampledPointsGranularity); }

    public void RaiseSplineChangeEvent() { Element.RaiseSplineChangeEvent(); }
}
