// Stand-in for UnityEngine's RectTransformUtility (engine not available here): a screen point mapped onto a
// rect's plane, through the camera's ray, or straight across when there is no camera (overlay canvas).
namespace UnityEngine
{
	public static class RectTransformUtility
	{
		public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
		{
			worldPoint = Vector3.zero;
			if (rect == null)
				return false;
			if (cam == null)
			{
				worldPoint = new Vector3(screenPoint.x, screenPoint.y, rect.position.z);
				return true;
			}
			Ray ray = cam.ScreenPointToRay(screenPoint);
			Vector3 normal = rect.forward;
			float along = Vector3.Dot(ray.direction, normal);
			if (Mathf.Abs(along) < 1e-6f)
				return false;
			float distance = Vector3.Dot(rect.position - ray.origin, normal) / along;
			if (distance < 0f)
				return false;
			worldPoint = ray.origin + ray.direction * distance;
			return true;
		}

		public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
		{
			localPoint = Vector2.zero;
			if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 world))
				return false;
			localPoint = rect.InverseTransformPoint(world);
			return true;
		}
	}
}
