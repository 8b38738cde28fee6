using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;

namespace AlertViewerApi.Utilities.Pagination
{
    public static class ApiControllerExtensions
    {
        /// <summary>
        /// from and to are zero-based, inclusive item indices, and count is the total number of
        /// items. Status and Content-Range are set by the result.
        /// </summary>
        public static IHttpActionResult PagedPartialContent<T>(this ApiController controller,
            IEnumerable<T> content,
            int from,
            int to,
            int count) where T : class
        {
            return new PartialNegotiatedContentResult<IEnumerable<T>>(content, controller, from, to, count);
        }

    }
    /*
     * Знает как делать:
     * 1. Обработку страниц с заголовками "Content-Range"(выходные параметры страницы) и "Range-Unit"(входные параметры страницы)
     * 2. Если заголовки заголовки не указаны, то отдает всё без разбивки на странице
     */

}
