using System;

namespace Kernel.Plugins.Events
{
	/// <summary>
	/// Interface para exponer un filter
	/// </summary>
	public interface IFilter: IEvent
    {
		/// <summary>
		/// Guid del token
		/// </summary>
		string TokenGuid { get; set; }
		/// <summary>
		/// Indica si el filter debe ser serializado
		/// </summary>
		bool SerializeResult { get; }

		/// <summary>
		/// Dispara un filter con los argumentos pasados como parámetros
		/// </summary>
		/// <param name="args"></param>
		/// <returns></returns>
		object DoFilter(object[] args);

	}
}
