/*
 * Identifies one attached camera by port, with a readable description.
 */
namespace LORRATRO
{
	public class CameraInfo
	{
		/// <summary>
		/// Open finds the camera whose device port name equals this.
		/// </summary>
		internal string port;

		public string Description {get;internal set; }
	}
	
}
