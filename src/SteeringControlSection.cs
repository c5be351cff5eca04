/*
 * Turns pointer drags over a screen area into rotation of the child steering wheel. While the
 * pointer is down the wheel is marked fixed, so it does not return to center. Each drag event
 * sends the angle swept around the wheel's center since the previous event as a rotation request.
 * Points within ignoredZoneRadius of the center break the chain of drag positions and produce no
 * rotation.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

public class SteeringControlSection : MonoBehaviour, IDragHandler, IPointerUpHandler, IPointerDownHandler
{
    [SerializeField]
    private float ignoredZoneRadius;

    [NonSerialized]
    private SteeringWheel SteeringWheel;
    [NonSerialized]
    private Vector3? lastDragPosition;

    private void Start()
    {
        this.SteeringWheel = GetComponentInChildren<SteeringWheel>();
    }

    public void OnDrag(PointerEventData eventData)
    {
        if (!eventData.dragging || InsideIgnoredZone(eventData.position))
        {
            // Clearing the last position makes the next drag outside the zone start a new
            // baseline, so no angle is measured across the zone.
            lastDragPosition = null;
            return;
        }
        Vector3 newDragPosition = eventData.position;
        if (lastDragPosition is Vector3 oldDragPosition)
        {
            HandleDragDelta(oldDragPosition, newDragPosition);
        }
        lastDragPosition = newDragPosition;
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        lastDragPosition = null;
        // Releasing clears the drag baseline and lets the wheel return to center again.
        this.SteeringWheel.IsFixed = false;
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        this.SteeringWheel.IsFixed = true;
    }

    private void HandleDragDelta(Vector3 oldPosition, Vector3 newPosition)
    {
        var wheelCenter = SteeringWheel.transform.position;
        var oldRelativeToWheel = oldPosition - wheelCenter;
        var newRelativeToWheel = newPosition - wheelCenter;
        // The angle is signed about the forward axis, so counterclockwise on screen is positive.
        // For example, relative positions (100,0) then (0,100) give +90.
        var angle = Vector3.SignedAngle(oldRelativeToWheel, newRelativeToWheel, Vector3.forward);
        this.SteeringWheel.RequestRotation(angle);
    }

    private bool InsideIgnoredZone(Vector3 position)
    {
        var distanceFromCenter = (position - SteeringWheel.transform.position).magnitude;
        return distanceFromCenter <= ignoredZoneRadius;
    }
}
