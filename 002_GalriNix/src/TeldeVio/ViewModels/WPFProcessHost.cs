using System;

namespace TeldeVio.ViewModels
{
	/// <summary>
	/// The shell's end of the command pipe to its controlling program (the In side of "MsgService"):
	/// hands each CommandPipe it receives to the handler it was given.
	/// </summary>
	public class WPFProcessHost : Core.FastIPCBase
	{
		#region - Member Variables -
		private readonly Func<Core.CommandPipe, bool> iCommandHandler;
		#endregion

		#region - Constructor -
		public WPFProcessHost(Func<Core.CommandPipe, bool> aCommandHandler) : base(fastipc.Bus.Side.In)
		{
			// aCommandHandler is not checked here, so a null handler fails only when the first
			// message arrives, at iCommandHandler(msg).
			iCommandHandler = aCommandHandler;
		}
		#endregion

		protected override void HandleInternal(Core.CommandPipe msg)
		{
			iCommandHandler(msg);
		}
	}
}
