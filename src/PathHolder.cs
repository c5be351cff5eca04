/*
 * Holds the Path built on this object's SplineHolder. It initializes the spline first and records
 * itself as the spline's associated path holder, then creates or rebinds the Path.
 */
using System;
using UnityEngine;

[RequireComponent(typeof(SplineHolder))]
public class PathHolder : NetworkElementHolder<PathHolder, Path, PathNetwork>,
        ILinearNetworkElementHolder {
    [field: SerializeField]
    public SplineHolder SplineHolder { get; private set; }

    LinearNetworkElement ILinearNetworkElementHolder.LinearElement => Element;

    public override void Initialize() {
        if (!Initialized) {
            if (SplineHolder == null) {
                SplineHolder = GetComponent<SplineHolder>();
            }
            SplineHolder.Initialize();
            SplineHolder.AssociatedPathHolder = this;

            if (Element == null) {
                // A new Path is only made over an empty spline; if the spline already has points,
                // Initialize throws.
                if (SplineHolder.Element.Points.Count != 0) {
                    throw new InvalidOperationException("Cannot add PathHolder to a nonempty SplineHolder. Please reset the SplineHolder.");
                }

                Element = Path.NewPath(SplineHolder.Element);
            } else {
                Element.SetSpline(SplineHolder.Element);
            }

            base.Initialize();
        }
    }
}
