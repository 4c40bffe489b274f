using System.Text.Json;

namespace GardeTro.Comm
{

    /// <summary>
    /// 黑匣子帧基础接口（统一所有固件日志类型）
    /// </summary>
    public interface IBlackBoxFrame
    {
        // 基础飞行数据
        long Time { get; }
        /// <summary>
        /// Implementations must convert raw firmware values into these units so consumers can treat
        /// frames from every log type alike.
        /// </summary>
        float RollRate { get; }    // deg/s
        float PitchRate { get; }   // deg/s
        float YawRate { get; }     // deg/s
        float Roll { get; }        // deg
        float Pitch { get; }       // deg
        float Yaw { get; }         // deg
        float AccX { get; }        // m/s²
        float AccY { get; }
        float AccZ { get; }

        // 遥控数据
        int Throttle { get; }
        int RcRoll { get; }
        int RcPitch { get; }
        int RcYaw { get; }
        int RcThrottle { get; }

        // 动力输出
        int Motor1 { get; }
        int Motor2 { get; }
        int Motor3 { get; }
        int Motor4 { get; }

        // GPS
        int GPSSpeed { get; }      // m/s
        /// <summary>
        /// Latitude and longitude are double to keep precision that float would lose.
        /// </summary>
        double GPSLat { get; }
        double GPSLon { get; }
        int GPSAlt { get; }        // meters

        // 电源
        float Voltage { get; }     // V
        float Current { get; }     // A
    }


    //录像回放状态
    public enum PlaybackState
    {
        /// <summary>
        /// Declaration order makes Stopped equal 0, so a default-initialized state is Stopped.
        /// </summary>
        Stopped,
        Playing,
        Paused
    }

    // 系统枚举（按模块/项目）
    public static class SystemNames
    {
        public const string SimpleDiag = "GardeTro.SimpleDiag";
        public const string DesktopClient = "GardeTro.Diag.DesktopClient";
        public const string Training = "GardeTro.AI.Training";
    }


    /// <summary>
    /// 用户类型角色常量（用于 UsersAccount 的 role 字段值）
    /// </summary>
    public static class UserRoles
    {
        /// <summary>到访者（未登录）</summary>
        public const string Guest = "guest";
        /// <summary>普通用户</summary>
        public const string User = "user";
        /// <summary>会员</summary>
        public const string Member = "member";
    }

    /// <summary>
    /// 管理员角色常量（用于 UsersAdmin 的 role 字段值）
    /// 只有一个角色：administrator（拥有全部权限）
    /// </summary>
    public static class AdminRoles
    {
        /// <summary>管理员（拥有全部权限）</summary>
        public const string Administrator = "administrator";
    }

}
