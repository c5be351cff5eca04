using UnityEngine;
using UnityEngine.EventSystems;

public class ThrustBrakeSection : MonoBehaviour, IDragHandler, IPointerUpHandler, IPointerDownHandler
{
    private Canvas canvas;
    private ThrustBrakeBar bar;

    private float barBottom;

    private void Awake()
    {
        canvas = GetComponentInParent<Canvas>();
        bar = GetComponentInChildren<ThrustBrakeBar>();
    }

    private void Start()
    {
        // Bottom edge of the bar in screen pixels: the pivot is assumed centred, so half the
        // scaled rect height is subtracted from the bar's position.
        barBottom = bar.transform.position.y - bar.RectTransform.rect.height * canvas.scaleFactor / 2;
    }

    public void OnDrag(PointerEventData eventData)
    {
        ReportTouch(eventData.position);
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        ReportTouch(eventData.position);
    }

    public void OnPointerUp(PointerEventData eventData)
    {
    }

    private void ReportTouch(Vector2 position)
    {
        // The bar bottom is subtracted in screen pixels, then the distance is turned into canvas
        // units, so the value handed to the bar is measured from the bar's bottom edge.
        bar.HandleTouch((position.y - barBottom) / canvas.scaleFactor);
    }
}
