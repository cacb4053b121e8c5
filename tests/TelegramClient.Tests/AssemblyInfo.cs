// The Telegram stand-in is one service per process and the accounts live under the test folder's
// data/, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
