namespace Selrinor
{
	/// <summary>
	/// Told by OAuth2Controller how the sign-in ended.
	/// </summary>
	public interface OAuth2ControllerDelegate
	{
		void OAuth2ControllerDidSucceed();
		void OAuth2ControllerDidFail(FError theError);
	}
}
