using System.Text.Json;

namespace GardeTro.Comm
{
    /// <summary>
    /// 用户信息键名常量
    /// </summary>
    public static class UserInfoKeys
    {
        /// <summary>头像路径</summary>
        public const string Avatar = "avatar";
        /// <summary>手机号</summary>
        public const string Phone = "phone";
        /// <summary>微信号</summary>
        public const string Weixin = "weixin";
        /// <summary>用户资料（JSON序列化的UserProfile对象）</summary>
        public const string Profile = "profile";
    }

    /// <summary>
    /// 用户信息
    /// </summary>
    public class UserInfo
    {
        /// <summary>
        /// 头像路径
        /// </summary>
        public string? Avatar { get; set; }

        /// <summary>
        /// 手机号
        /// </summary>
        public string? Phone { get; set; }

        /// <summary>
        /// 微信号
        /// </summary>
        public string? Weixin { get; set; }

        /// <summary>
        /// 用户资料（细节信息）
        /// </summary>
        public UserProfile? Profile { get; set; }
    }

    /// <summary>
    /// 用户资料
    /// </summary>
    public class UserProfile
    {
        /// <summary>
        /// 真实姓名
        /// </summary>
        public string? RealName { get; set; }

        /// <summary>
        /// 性别
        /// </summary>
        public string? Gender { get; set; }

        /// <summary>
        /// 生日
        /// </summary>
        public string? Birthday { get; set; }

        /// <summary>
        /// 所在城市
        /// </summary>
        public string? City { get; set; }

        /// <summary>
        /// 简介
        /// </summary>
        public string? Bio { get; set; }

        /// <summary>
        /// 飞行年限（年）
        /// </summary>
        public int? FlyingYears { get; set; }

        /// <summary>
        /// 飞行风格（如：竞速、自由式、航拍等）
        /// </summary>
        public string? FlightStyle { get; set; }
    }
}
