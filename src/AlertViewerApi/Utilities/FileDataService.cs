/*
 * Serves every data call from one FileTypeStore over base-path's JSON files, shared across the
 * process through getInstance. Each call into the store runs under instanceLock, because the
 * store's cache is a plain Dictionary of Lists that concurrent requests would otherwise change
 * together. Reset takes the same lock to swap in a new store. Block operations and comment updates
 * throw for every type.
 */
using AlertViewerApi.Helpers;
using AlertViewerApi.Models;
using AlertViewerApi.Utilities.DbAccessGrantors;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Configuration;

namespace AlertViewerApi.Utilities
{
    // The data service over base-path's JSON files (objects/<type>.json): every type is a file type of DbDataService.
    public class FileDataService : DataService
    {
        /// <summary>
        /// Built once by getInstance. _ready is checked both before and after taking the lock, so
        /// only the first caller constructs it.
        /// </summary>
        private static FileDataService instance = null;
        private static readonly object instanceLock = new object();
        private static bool _ready = false;

        private FileTypeStore fileStore;

        public static FileDataService getInstance()
        {
            if (!_ready)
            {
                lock (instanceLock)
                {
                    if (!_ready)
                    {
                        instance = new FileDataService();
                        _ready = true;
                    }
                }
            }
            return instance;
        }

        private FileDataService()
        {
            Reset();
        }

        public override void Reset()
        {
            lock (instanceLock)
            {
                // basePath is inherited from DataService. base-path and config.json are read again
                // on every Reset, and the new store starts with an empty cache. Changes that
                // weren't written to disk are dropped. This needs HttpContext.Current, so Reset
                // and the first getInstance must run inside a request.
                basePath = WebConfigurationManager.AppSettings["base-path"];
                string configPath = HttpContext.Current.Server.MapPath("~/" + basePath + "/config.json");
                JToken config = JObject.Parse(System.IO.File.ReadAllText(configPath));
                fileStore = new FileTypeStore(basePath, config, new DbDefaultAccessGrantor(null));
            }
        }

        public override object[] getList(UserReturnModel user, string type, string sort, string filter, int from, int to, bool csv = false)
        {
            lock (instanceLock)
                return fileStore.getListFile(user, type, sort, filter, from, to);
        }

        public override int getListLength(UserReturnModel user, string type, string filter)
        {
            lock (instanceLock)
                return fileStore.getListLengthFile(user, type, filter);
        }

        public override JToken getItem(UserReturnModel user, string type, string id, string filter = null)
        {
            // The filter argument isn't used; the item is looked up among the objects the user can
            // see.
            lock (instanceLock)
                return fileStore.getItemFile(user, type, id);
        }

        public override JToken updateItem(UserReturnModel user, string type, string id, JToken changes)
        {
            lock (instanceLock)
                return fileStore.updateItemFile(user, type, id, changes);
        }

        public override JToken updateItems(UserReturnModel user, string type, string filter, JToken changes)
        {
            lock (instanceLock)
                return fileStore.updateItemsFile(user, type, filter, changes);
        }

        public override void deleteItems(UserReturnModel user, string type, string[] ids)
        {
            lock (instanceLock)
                fileStore.deleteItemsFile(user, type, ids);
        }

        public override void addBlock(UserReturnModel user, string type, string[] ids, bool fakeBlock)
        {
            throw new Exception($"unsupported operation: {type}, addBlock");
        }

        public override void deleteBlock(UserReturnModel user, string type, string[] ids)
        {
            throw new Exception($"unsupported operation: {type}, deleteBlock");
        }

        public override JToken addComment(UserReturnModel user, string type, string id, JToken comment, List<HttpPostedFile> files, string downloadEndpointUrl)
        {
            // saveFiles, inherited from DataService, is passed as the callback that stores the
            // uploaded files.
            lock (instanceLock)
                return fileStore.addComment_File(user, type, id, comment, files, downloadEndpointUrl, saveFiles);
        }

        public override JToken updateComment(UserReturnModel user, string type, string id, JToken comment)
        {
            throw new Exception($"unsupported operation: {type}, updateComment");
        }

        public override JToken addInquiry(UserReturnModel user, string type, string id, JToken inquiry)
        {
            lock (instanceLock)
                return fileStore.addInquiry_File(user, type, id, inquiry);
        }

        public override JToken addCommentFiles(UserReturnModel user, string type, string id, string cid, List<HttpPostedFile> files, string downloadEndpointUrl, string key = null)
        {
            // Finding the item, finding its comment and adding the files all run under one lock,
            // so no other call changes the item between the steps. key isn't used.
            lock (instanceLock)
                return fileStore.addCommentFiles_File(fileStore.getComment(fileStore.getItemFile(user, type, id), cid), files, downloadEndpointUrl, saveFiles);
        }

        public override void create(UserReturnModel user, string type, JToken newObject)
        {
            lock (instanceLock)
                fileStore.create_File(user, type, newObject);
        }

        // The files carry no CSV spec (DbDataService has one only for the types its fetch adapters read).
        public override JToken getCsvSpec(string type)
        {
            return null;
        }
    }
}
