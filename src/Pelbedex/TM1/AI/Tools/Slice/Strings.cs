// Accessor for the string resource Pelbedex.TM1.AI.Tools.Slice.Strings; the resource is not in this repository, so each member returns null.
using System.Resources;

namespace Pelbedex.TM1.AI.Tools.Slice
{
    internal static class Strings
    {
        static readonly ResourceManager resources = new ResourceManager("Pelbedex.TM1.AI.Tools.Slice.Strings", typeof(Strings).Assembly);

        static string Read(string name)
        {
            try { return resources.GetString(name); }
            catch (MissingManifestResourceException) { return null; }
        }

        public static string PatternedDimStrategy_TextL2346 => Read(nameof(PatternedDimStrategy_TextL2346));
        public static string PatternedDimStrategy_TextL2347 => Read(nameof(PatternedDimStrategy_TextL2347));
        public static string PatternedDimStrategy_TextL2348 => Read(nameof(PatternedDimStrategy_TextL2348));
        public static string PatternedDimStrategy_TextL2349 => Read(nameof(PatternedDimStrategy_TextL2349));
        public static string PatternedDimStrategy_TextL2350 => Read(nameof(PatternedDimStrategy_TextL2350));
        public static string PatternedDimStrategy_TextL2351 => Read(nameof(PatternedDimStrategy_TextL2351));
        public static string PatternedDimStrategy_TextL2352 => Read(nameof(PatternedDimStrategy_TextL2352));
        public static string PatternedDimStrategy_TextL2353 => Read(nameof(PatternedDimStrategy_TextL2353));
        public static string PatternedDimStrategy_TextL2354 => Read(nameof(PatternedDimStrategy_TextL2354));
        public static string PatternedDimStrategy_TextL2355 => Read(nameof(PatternedDimStrategy_TextL2355));
        public static string PatternedDimStrategy_TextL2356 => Read(nameof(PatternedDimStrategy_TextL2356));
        public static string PatternedDimStrategy_TextL2357 => Read(nameof(PatternedDimStrategy_TextL2357));
        public static string PatternedDimStrategy_TextL2358 => Read(nameof(PatternedDimStrategy_TextL2358));
        public static string PatternedDimStrategy_TextL2359 => Read(nameof(PatternedDimStrategy_TextL2359));
        public static string PatternedDimStrategy_TextL2360 => Read(nameof(PatternedDimStrategy_TextL2360));
        public static string PatternedDimStrategy_TextL2361 => Read(nameof(PatternedDimStrategy_TextL2361));
        public static string PatternedDimStrategy_TextL2362 => Read(nameof(PatternedDimStrategy_TextL2362));
        public static string PatternedDimStrategy_TextL2363 => Read(nameof(PatternedDimStrategy_TextL2363));
        public static string PatternedDimStrategy_TextL2364 => Read(nameof(PatternedDimStrategy_TextL2364));
        public static string PatternedDimStrategy_TextL2365 => Read(nameof(PatternedDimStrategy_TextL2365));
        public static string PatternedDimStrategy_TextL2366 => Read(nameof(PatternedDimStrategy_TextL2366));
        public static string PatternedDimStrategy_TextL2367 => Read(nameof(PatternedDimStrategy_TextL2367));
        public static string PatternedDimStrategy_TextL2368 => Read(nameof(PatternedDimStrategy_TextL2368));
        public static string PatternedDimStrategy_TextL2369 => Read(nameof(PatternedDimStrategy_TextL2369));
        public static string PatternedDimStrategy_TextL2370 => Read(nameof(PatternedDimStrategy_TextL2370));
        public static string PatternedDimStrategy_TextL2371 => Read(nameof(PatternedDimStrategy_TextL2371));
        public static string PatternedDimStrategy_TextL2372 => Read(nameof(PatternedDimStrategy_TextL2372));
        public static string PatternedDimStrategy_TextL2373 => Read(nameof(PatternedDimStrategy_TextL2373));
        public static string PatternedDimStrategy_TextL2374 => Read(nameof(PatternedDimStrategy_TextL2374));
        public static string PatternedDimStrategy_TextL2375 => Read(nameof(PatternedDimStrategy_TextL2375));
        public static string PatternedDimStrategy_TextL2376 => Read(nameof(PatternedDimStrategy_TextL2376));
        public static string PatternedDimStrategy_TextL2377 => Read(nameof(PatternedDimStrategy_TextL2377));
        public static string PatternedDimStrategy_TextL2378 => Read(nameof(PatternedDimStrategy_TextL2378));
        public static string PatternedDimStrategy_TextL2379 => Read(nameof(PatternedDimStrategy_TextL2379));
        public static string PatternedDimStrategy_TextL2380 => Read(nameof(PatternedDimStrategy_TextL2380));
        public static string PatternedDimStrategy_TextL2381 => Read(nameof(PatternedDimStrategy_TextL2381));
        public static string PatternedDimStrategy_TextL2382 => Read(nameof(PatternedDimStrategy_TextL2382));
        public static string PatternedDimStrategy_TextL2383 => Read(nameof(PatternedDimStrategy_TextL2383));
        public static string PatternedDimStrategy_TextL2384 => Read(nameof(PatternedDimStrategy_TextL2384));
        public static string PatternedDimStrategy_TextL2385 => Read(nameof(PatternedDimStrategy_TextL2385));
        public static string PatternedDimStrategy_TextL2386 => Read(nameof(PatternedDimStrategy_TextL2386));
        public static string PatternedDimStrategy_TextL2387 => Read(nameof(PatternedDimStrategy_TextL2387));
        public static string PatternedDimStrategy_TextL2388 => Read(nameof(PatternedDimStrategy_TextL2388));
        public static string PatternedDimStrategy_TextL2389 => Read(nameof(PatternedDimStrategy_TextL2389));
        public static string PatternedDimStrategy_TextL2390 => Read(nameof(PatternedDimStrategy_TextL2390));
        public static string PatternedDimStrategy_TextL2391 => Read(nameof(PatternedDimStrategy_TextL2391));
        public static string PatternedDimStrategy_TextL2392 => Read(nameof(PatternedDimStrategy_TextL2392));
        public static string PatternedDimStrategy_TextL2393 => Read(nameof(PatternedDimStrategy_TextL2393));
        public static string PatternedDimStrategy_TextL2394 => Read(nameof(PatternedDimStrategy_TextL2394));
        public static string PatternedDimStrategy_TextL2395 => Read(nameof(PatternedDimStrategy_TextL2395));
        public static string PatternedDimStrategy_TextL2396 => Read(nameof(PatternedDimStrategy_TextL2396));
        public static string PatternedDimStrategy_TextL2397 => Read(nameof(PatternedDimStrategy_TextL2397));
        public static string PatternedDimStrategy_TextL2398 => Read(nameof(PatternedDimStrategy_TextL2398));
        public static string PatternedDimStrategy_TextL2399 => Read(nameof(PatternedDimStrategy_TextL2399));
        public static string PatternedDimStrategy_TextL2400 => Read(nameof(PatternedDimStrategy_TextL2400));
        public static string PatternedDimStrategy_TextL2401 => Read(nameof(PatternedDimStrategy_TextL2401));
        public static string PatternedDimStrategy_TextL2402 => Read(nameof(PatternedDimStrategy_TextL2402));
        public static string PatternedDimStrategy_TextL2403 => Read(nameof(PatternedDimStrategy_TextL2403));
        public static string PatternedDimStrategy_TextL2404 => Read(nameof(PatternedDimStrategy_TextL2404));
        public static string PatternedDimStrategy_TextL2405 => Read(nameof(PatternedDimStrategy_TextL2405));
        public static string PatternedDimStrategy_TextL2406 => Read(nameof(PatternedDimStrategy_TextL2406));
        public static string PatternedDimStrategy_TextL2407 => Read(nameof(PatternedDimStrategy_TextL2407));
        public static string PatternedDimStrategy_TextL2408 => Read(nameof(PatternedDimStrategy_TextL2408));
        public static string PatternedDimStrategy_TextL2409 => Read(nameof(PatternedDimStrategy_TextL2409));
        public static string PatternedDimStrategy_TextL2410 => Read(nameof(PatternedDimStrategy_TextL2410));
        public static string PatternedDimStrategy_TextL2411 => Read(nameof(PatternedDimStrategy_TextL2411));
        public static string PatternedDimStrategy_TextL2412 => Read(nameof(PatternedDimStrategy_TextL2412));
        public static string PatternedDimStrategy_TextL2413 => Read(nameof(PatternedDimStrategy_TextL2413));
        public static string PatternedDimStrategy_TextL2414 => Read(nameof(PatternedDimStrategy_TextL2414));
        public static string PatternedDimStrategy_TextL2415 => Read(nameof(PatternedDimStrategy_TextL2415));
        public static string PatternedDimStrategy_TextL2416 => Read(nameof(PatternedDimStrategy_TextL2416));
        public static string PatternedDimStrategy_TextL2417 => Read(nameof(PatternedDimStrategy_TextL2417));
        public static string PatternedDimStrategy_TextL2418 => Read(nameof(PatternedDimStrategy_TextL2418));
        public static string PatternedDimStrategy_TextL2419 => Read(nameof(PatternedDimStrategy_TextL2419));
        public static string PatternedDimStrategy_TextL2420 => Read(nameof(PatternedDimStrategy_TextL2420));
        public static string PatternedDimStrategy_TextL2421 => Read(nameof(PatternedDimStrategy_TextL2421));
        public static string PatternedDimStrategy_TextL2422 => Read(nameof(PatternedDimStrategy_TextL2422));
        public static string PatternedDimStrategy_TextL2423 => Read(nameof(PatternedDimStrategy_TextL2423));
        public static string PatternedDimStrategy_TextL2424 => Read(nameof(PatternedDimStrategy_TextL2424));
        public static string PatternedDimStrategy_TextL2425 => Read(nameof(PatternedDimStrategy_TextL2425));
        public static string PatternedDimStrategy_TextL2426 => Read(nameof(PatternedDimStrategy_TextL2426));
        public static string PatternedDimStrategy_TextL2427 => Read(nameof(PatternedDimStrategy_TextL2427));
        public static string PatternedDimStrategy_TextL2428 => Read(nameof(PatternedDimStrategy_TextL2428));
        public static string PatternedDimStrategy_TextL2429 => Read(nameof(PatternedDimStrategy_TextL2429));
        public static string PatternedDimStrategy_TextL2430 => Read(nameof(PatternedDimStrategy_TextL2430));
        public static string PatternedDimStrategy_TextL2431 => Read(nameof(PatternedDimStrategy_TextL2431));
        public static string PatternedDimStrategy_TextL2432 => Read(nameof(PatternedDimStrategy_TextL2432));
        public static string PatternedDimStrategy_TextL2433 => Read(nameof(PatternedDimStrategy_TextL2433));
        public static string PatternedDimStrategy_TextL2434 => Read(nameof(PatternedDimStrategy_TextL2434));
        public static string PatternedDimStrategy_TextL2435 => Read(nameof(PatternedDimStrategy_TextL2435));
        public static string PatternedDimStrategy_TextL2436 => Read(nameof(PatternedDimStrategy_TextL2436));
        public static string PatternedDimStrategy_TextL2437 => Read(nameof(PatternedDimStrategy_TextL2437));
        public static string PatternedDimStrategy_TextL2438 => Read(nameof(PatternedDimStrategy_TextL2438));
        public static string PatternedDimStrategy_TextL2439 => Read(nameof(PatternedDimStrategy_TextL2439));
        public static string PatternedDimStrategy_TextL2440 => Read(nameof(PatternedDimStrategy_TextL2440));
        public static string PatternedDimStrategy_TextL2441 => Read(nameof(PatternedDimStrategy_TextL2441));
        public static string PatternedDimStrategy_TextL2442 => Read(nameof(PatternedDimStrategy_TextL2442));
        public static string PatternedDimStrategy_TextL2443 => Read(nameof(PatternedDimStrategy_TextL2443));
        public static string PatternedDimStrategy_TextL2444 => Read(nameof(PatternedDimStrategy_TextL2444));
        public static string PatternedDimStrategy_TextL2445 => Read(nameof(PatternedDimStrategy_TextL2445));
        public static string PatternedDimStrategy_TextL2446 => Read(nameof(PatternedDimStrategy_TextL2446));
        public static string PatternedDimStrategy_TextL2447 => Read(nameof(PatternedDimStrategy_TextL2447));
        public static string PatternedDimStrategy_TextL2448 => Read(nameof(PatternedDimStrategy_TextL2448));
        public static string PatternedDimStrategy_TextL2449 => Read(nameof(PatternedDimStrategy_TextL2449));
        public static string PatternedDimStrategy_TextL2450 => Read(nameof(PatternedDimStrategy_TextL2450));
        public static string PatternedDimStrategy_TextL2451 => Read(nameof(PatternedDimStrategy_TextL2451));
        public static string PatternedDimStrategy_TextL2452 => Read(nameof(PatternedDimStrategy_TextL2452));
        public static string PatternedDimStrategy_TextL2453 => Read(nameof(PatternedDimStrategy_TextL2453));
        public static string PatternedDimStrategy_TextL2455 => Read(nameof(PatternedDimStrategy_TextL2455));
        public static string PatternedDimStrategy_TextL2456 => Read(nameof(PatternedDimStrategy_TextL2456));
        public static string PatternedDimStrategy_TextL2457 => Read(nameof(PatternedDimStrategy_TextL2457));
        public static string PatternedDimStrategy_TextL2458 => Read(nameof(PatternedDimStrategy_TextL2458));
        public static string PatternedDimStrategy_TextL2459 => Read(nameof(PatternedDimStrategy_TextL2459));
        public static string PatternedDimStrategy_TextL2461 => Read(nameof(PatternedDimStrategy_TextL2461));
        public static string PatternedDimStrategy_TextL2463 => Read(nameof(PatternedDimStrategy_TextL2463));
        public static string PatternedDimStrategy_TextL2464 => Read(nameof(PatternedDimStrategy_TextL2464));
        public static string PatternedDimStrategy_TextL2465 => Read(nameof(PatternedDimStrategy_TextL2465));
        public static string PatternedDimStrategy_TextL2466 => Read(nameof(PatternedDimStrategy_TextL2466));
        public static string PatternedDimStrategy_TextL2471 => Read(nameof(PatternedDimStrategy_TextL2471));
    }
}
