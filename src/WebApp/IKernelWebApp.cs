using Kernel.Core;
using System.Diagnostics.CodeAnalysis;

namespace Kernel.WebApp
{
    /// <summary>
    /// Kernel variant for the web app. It can render Razor views and pages to a string and holds
    /// the base URL used for calls to the WebAPI.
    /// </summary>
    public interface IKernelWebApp : IKernelApp
    {
        /// <summary>
        /// Url making calls to the WebAPI
        /// </summary>
        public string DefaultWebAPIUrl { get; }

        /// <summary>
        /// Renderiza una vista
        /// </summary>
        string RenderView<TModel>([DisallowNull] string viewName, [DisallowNull] TModel model);

        /// <summary>
        /// Renderiza una página o vista en base a su path
        /// </summary>
        /// <param name="viewPathName"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        string RenderPageOrViewFile([DisallowNull] string viewPathName, object model);
        /// <summary>
        /// Renderiza el content de una vista
        /// </summary>
        /// <param name="content"></param>
        /// <param name="model"></param>
        /// <returns></returns>
        string RenderPageOrViewContent([DisallowNull] string content, object model);
    }
}
