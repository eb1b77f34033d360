namespace Jaldevo.GmailReceiver.Utils
{
    public static class AccountUtils
    {
        /// <summary>
        /// アカウントキーを取得
        /// </summary>
        /// <param name="email">メールアドレス</param>
        /// <param name="jaldevoId">ユーザーID</param>
        /// <returns>アカウントキー</returns>
        public static string GetAccountKey(string email, string jaldevoId) => $"{email}@{jaldevoId}";
    }
}
