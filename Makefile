# make test: build everything, then run the tests. make run: serve the portal on http://127.0.0.1:8080/
SITE := VAP_Portal/src
REGIIS := stubs/aspnet_regiis/bin/Microsoft.NET/Framework/v2.0.50727

.PHONY: build test run

build:
	dotnet build $(SITE)/VAP_Portal.csproj
	gcc -shared -fPIC -O2 -Wall -o $(SITE)/bin/libadvapi32.so stubs/native/advapi32.c
	gcc -shared -fPIC -O2 -Wall -o $(SITE)/bin/libIconsExtractor.so stubs/native/IconsExtractor.c
	dotnet build InstallerCustomActions/example/SetupExample.csproj
	mkdir -p $(REGIIS)
	mcs -r:System.Configuration -out:$(REGIIS)/aspnet_regiis.exe stubs/aspnet_regiis/aspnet_regiis.cs stubs/DirectoryServices/*.cs
	mkdir -p $(SITE)/App_Data $(SITE)/tmp stubs/RemoteAppManager/bin
	test -f $(SITE)/App_Data/vaportal.mdb || sqlite3 $(SITE)/App_Data/vaportal.mdb < VAP_Portal/vaportal.sql
	mcs -out:stubs/RemoteAppManager/bin/RemoteAppManager.exe stubs/RemoteAppManager/RemoteAppManager.cs

test: build
	./mariadb.sh
	dotnet test tests/PortalTests.csproj

run: build
	./mariadb.sh
	test -f $(SITE)/App_Data/sessions.txt || sed "s/@HOST@/$$(hostname)/" stubs/Cassia/sessions.txt > $(SITE)/App_Data/sessions.txt
	test -f $(SITE)/App_Data/directory.txt || cp stubs/DirectoryServices/directory.txt $(SITE)/App_Data/directory.txt
	mono stubs/RemoteAppManager/bin/RemoteAppManager.exe 127.0.0.1 3389 "" \
	    'Notepad=C:\Windows\System32\notepad.exe' 'Calculator=C:\Windows\System32\calc.exe' 'Paint=C:\Windows\System32\mspaint.exe'
	./serve.sh 8080
