using System;

namespace InformationManager.Model
{
    /// <summary>
    /// 受け取るデータ
    /// </summary>
    public class ToastNotificationInfo
    {
        /// <summary>
        /// 配信日時
        /// </summary>
        public DateTime DeliveryDate { get; set; }

        /// <summary>
        /// トーストの有効期限
        /// </summary>
        public DateTime ExpirationDate { get; set; }

        /// <summary>
        /// メッセージ本体
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// アクションを伴うUIの名称（リンクの名称）
        /// </summary>
        public string ActionUI { get; set; }

        /// <summary>
        /// アクションの種類
        /// </summary>
        public string ActionType { get; set; }

        /// <summary>
        /// アクションに用いる値
        /// </summary>
        public string ActionValue { get; set; }
    }
}
