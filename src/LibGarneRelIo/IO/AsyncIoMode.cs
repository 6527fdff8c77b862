/*
 * Choices for how asynchronous I/O completions are delivered; UnbufferedFileStream hands its mode
 * to OverlappedHelper when binding a handle.
 */
namespace Zalmerix.IO
{
	public enum AsyncIoMode
	{
		Default,
		ThreadpoolIo,
		UnsafeIocp,
		EventCallback
	}
}
