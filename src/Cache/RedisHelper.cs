/*
 * Opens one shared Redis connection on first use, from the RedisConnection setting, and hands out
 * its default database on each call.
 */
using System;
using NewMem.utility;
using StackExchange.Redis;

namespace NewMem.Cache
{
    /// <summary>
    /// Redis连接,地址为配置RedisConnection
    /// </summary>
    public static class RedisHelper
    {
        private static readonly Lazy<ConnectionMultiplexer> connection = new Lazy<ConnectionMultiplexer>(() => ConnectionMultiplexer.Connect(Commons.App("RedisConnection")));

        public static IDatabase Db => connection.Value.GetDatabase();
    }
}
