namespace LORRATRO
{
	/// <summary>
	/// Produced by a Shoot message. With IgnoreAutofocus set, FocusFailed can be true while Data
	/// still holds an image.
	/// </summary>
	public class ShootResult
	{
		// -- [FocusFailed] --
		// If true, the camera indicated it was unable to achieve focus lock.
		//  This is usually NOT a good thing and will result in an unsharp image,
		//  unless the lens settings actively indicate that they can't lock onto
		//  anything. E.g. if you set lens focus to infinite focus, then
		//  s/FocusFailed/ will be true and you should just ignore it.
		public bool FocusFailed{get; internal set;}

		// -- [Data] --
		// The image data encoded in a standard format; e.g. JPEG.
		public byte[] Data{get; internal set;}
	}
	
}
