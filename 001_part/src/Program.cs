return await new MobileDeviceRegistrationCli(args).RunAsync();
