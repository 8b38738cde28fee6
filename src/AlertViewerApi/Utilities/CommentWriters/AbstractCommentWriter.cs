/*
 * Defines the operations every comment writer must supply on top of AbstractDbWriter. Each writer
 * is built from a config token, and each operation takes the calling user, a target object id and
 * a JSON payload, and returns a JSON token.
 */
using System.Collections.Generic;
using AlertViewerApi.Models;
using AlertViewerApi.Utilities.DbAccessGrantors;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlertViewerApi.Utilities.CommentWriters
{
    public abstract class AbstractCommentWriter : AbstractDbWriter
    {
        public AbstractCommentWriter(JToken cfg) : base(cfg) { }
        public abstract JToken writeComment(UserReturnModel user, string id, JToken comment, List<Dictionary<string, string>> savedFiles = null);
        public abstract JToken updateComment(UserReturnModel user, string id, JToken comment);
        public abstract JToken changeInquiry(UserReturnModel user, string id, JToken inquiry);
        public abstract JToken addFiles(UserReturnModel user, string id, JToken comment, string cid, List<Dictionary<string, string>> savedFiles);
    }
}
