namespace Bpm.Workflow.Engine.Service.Dto
{
    /// <summary>
    /// 通用ResponseResult类,其他Result类继承该类
    /// </summary>
    public class ResponseResult
    {
        /// <summary>
        /// 状态0:初始值  1:成功  -1:失败
        /// </summary>
        public int Status { get; set; }

        /// <summary>
        /// 消息
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// 创建ID
        /// </summary>
        public object NewID { get; set; }
        /// <summary>
        /// 额外数据
        /// </summary>
        public object ExtraData { get; set; }
        /// <summary>
        /// 初始化
        /// </summary>
        /// <returns></returns>
        public static ResponseResult Default(string message = null)
        {
            // Status 0 marks a result that is neither success nor failure yet; callers must check
            // for 1 explicitly rather than treating any non-negative value as success.
            return new ResponseResult()
            {
                Status = 0,
                Message = message
            };
        }
        /// <summary>
        /// 成功
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public static ResponseResult Success(string message = null)
        {
            // No NewID is set here, so it stays null; use the overload taking newId when a created
            // key must reach the caller.
            return new ResponseResult() { Status = 1, Message = message };
        }
        /// <summary>
        /// 成功
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public static ResponseResult Success(object newId, string message = null)
        {
            // NewID is typed object so keys of any type (int, long, Guid) can be returned without
            // a generic parameter.
            return new ResponseResult() { NewID = newId, Status = 1, Message = message};
        }
        /// <summary>
        /// 失败
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <returns></returns>
        public static ResponseResult Error(string errorMessage)
        {
            // Error leaves NewID and ExtraData null; only Status -1 and the message distinguish it
            // from Default.
            return new ResponseResult() { Status = -1, Message = errorMessage };
        }
    }
    /// <summary>
    /// 通用ResponseResult类,其他Result类继承该类
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ResponseResult<T> where T : class
    {
        /// <summary>
        /// 状态0:初始值  1:成功  -1:失败
        /// </summary>
        public int Status { get; set; }
        /// <summary>
        /// 消息
        /// </summary>
        public string Message { get; set; }
        /// <summary>
        /// 创建ID
        /// </summary>
        public object NewId { get; set; }
        /// <summary>
        /// 实体
        /// </summary>
        public T Entity { get; set; }
        /// <summary>
        /// 总页數
        /// </summary>
        public int TotalPages { get; set; }
        /// <summary>
        /// 总條數
        /// </summary>
        public int TotalRowsCount { get; set; }
        /// <summary>
        /// 初始化
        /// </summary>
        /// <returns></returns>
        public static ResponseResult<T> Default()
        {
            // Message is empty rather than null here, unlike the non-generic Default, so callers
            // testing for null see a difference between the two.
            return new ResponseResult<T>
            {
                Entity = null,
                Status = 0,
                Message = string.Empty
            };
        }
        /// <summary>
        /// 成功
        /// </summary>
        /// <param name="t"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public static ResponseResult<T> Success(T t, string message = null)
        {
            // TotalPages and TotalRowsCount stay 0 unless the caller sets them after construction.
            return new ResponseResult<T>() { Entity = t, Status = 1, Message = message };
        }
        /// <summary>
        /// 成功
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public static ResponseResult<T> Success(int newId,  string message = null)
        {
            // The id is boxed into the object-typed NewId; Entity stays null in this overload.
            return new ResponseResult<T>() { NewId = newId, Status = 1, Message = message };
        }
        /// <summary>
        /// 失败
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public static ResponseResult<T> Error(string message = null)
        {
            // Entity is forced to null so a failed result never carries a partial entity.
            return new ResponseResult<T>() { Entity = null, Status = -1, Message = message };
        }
    }
}
